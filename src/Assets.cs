/*
 * Loads the leyline platform and shard prefabs from an AssetBundle embedded in the assembly and
 * registers them with the game. The ObjectDB and ZNetScene Awake patches both call LoadAssets, and
 * whichever runs first does the work, because the assetsLoaded flag turns later calls into no-ops.
 * The platform gets its Leyline and Location components at load time, so every spawned copy
 * carries them. Each player spawn then adds the platform to the hammer build table.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace Valheim_Leylines
{
    public class Assets
    {
        /// <summary>
        /// Set by LoadAssets; null until it has run, or if the named asset was not in the bundle.
        /// </summary>
        public static GameObject leylinePrefab;
        public static GameObject leylineShardPrefab;

        public static string leylineResourceName = "leylineplatform";
        public static string leylinePrefabName = "Leyline_Platform";
        public static string leylineShardPrefabName = "LeylineShard";

        public static string readyFxPrefabName = "vfx_Potion_stamina_medium";
        public static string teleportFxPrefabName = "vfx_StaminaUpgrade";

        /// <summary>
        /// Stock game effects looked up by name in the ZNetScene Awake postfix; SetState and
        /// ActivateLeyline instantiate them.
        /// </summary>
        public static GameObject readyVfxPrefab;
        public static GameObject teleportVfxPrefab;

        public static GameObject readyVfxPrefab2;
        public static GameObject teleportVfxPrefab2;

        public static string leylineReadyMessage = "You feel the energy well of a leyline beneath your feet";
        public static string leylineBlockedMessage = "The leyline recoils from something you carry";

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        public class ObjectDB_Awake_Patch
        {
            public static void Postfix(ObjectDB __instance)
            {
                // Loading here as well as in the ZNetScene patch means the shard is ready for
                // whichever registry wakes first.
                Assets.LoadAssets();

                __instance.m_items.Add(Assets.leylineShardPrefab);
                // Keyed by the stable hash of the prefab name, the same key used for lookups by
                // name.
                __instance.m_itemByHash.Add(
                    Assets.leylineShardPrefab.name.GetStableHashCode(),
                    Assets.leylineShardPrefab);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public class ZNetScene_Awake_Patch
        {
            public static bool Prefix(ZNetScene __instance)
            {
                Assets.LoadAssets();

                // Added before the original Awake runs, so ZNetScene indexes the platform and
                // shard along with its own prefabs; returning true lets the original continue.
                __instance.m_prefabs.Add(Assets.leylinePrefab);
                __instance.m_prefabs.Add(Assets.leylineShardPrefab);
                
                return true;
            }

            public static void Postfix(ZNetScene __instance)
            {
                // Runs after the original Awake, when the stock effect prefabs can be found by
                // name.
                readyVfxPrefab = ZNetScene.instance.GetPrefab(readyFxPrefabName);
                teleportVfxPrefab = ZNetScene.instance.GetPrefab(teleportFxPrefabName);
            }
        }

        private static bool assetsLoaded = false;
        private static AssetBundle GetAssetBundleFromResources(string filename)
        {
            var execAssembly = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one embedded resource name ends with the filename.
            var resourceName = execAssembly.GetManifestResourceNames()
                .Single(str => str.EndsWith(filename));

            return AssetBundle.LoadFromStream(execAssembly.GetManifestResourceStream(resourceName));
        }

        public static void LoadAssets()
        {
            if (assetsLoaded)
            {
                return;
            }

            var leylineAssets = GetAssetBundleFromResources(leylineResourceName);
            // A failed bundle leaves assetsLoaded false, so the next caller tries again.
            if (leylineAssets == null)
            {
                Debug.Log("Failed to load AssetBundle " + leylineResourceName);
                return;
            }

            leylinePrefab = leylineAssets.LoadAsset<GameObject>(leylinePrefabName);
            if (leylinePrefab != null)
            {
                leylinePrefab.AddComponent<Leyline>();
                var loc = leylinePrefab.AddComponent<Location>();
                // Zero radius with building allowed, until a ward radius from the ZDO in
                // Leyline.Start or from RPC_SetWardRadius changes both.
                loc.m_exteriorRadius = 0;
                loc.m_noBuild = false;
                loc.m_clearArea = false;
                loc.m_applyRandomDamage = false;
                loc.m_hasInterior = false;
            }
            else
            {
                Debug.Log("Failed to load prefab " + leylinePrefabName + " from " + leylineResourceName + " AssetBundle");
            }

            leylineShardPrefab = leylineAssets.LoadAsset<GameObject>(leylineShardPrefabName);
            // Passing false keeps the prefabs already loaded from the bundle alive while releasing
            // the bundle itself.
            leylineAssets.Unload(false);

            assetsLoaded = true;
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch
        {
            public static void Postfix(Player __instance)
            {
                // A fresh spawn clears any input hold left over from a teleport.
                Leyline.holdPlayer = false;
                if (leylinePrefab != null)
                {
                    AddToHammer(leylinePrefab);
                }
            }
        }

        public static void AddToHammer(GameObject prefab)
        {
            PieceTable pieceTable = null;
            // FindObjectsOfTypeAll also returns inactive objects and assets; the first table whose
            // name contains the hammer suffix is used.
            foreach (var obj in Resources.FindObjectsOfTypeAll(typeof(PieceTable)))
            {
                var table = (PieceTable)obj;
                if (table.gameObject.name.Contains("_HammerPieceTable"))
                {
                    pieceTable = table;
                    break;
                }
            }

            // Returns quietly when no hammer table exists yet, and the Contains check keeps
            // repeated spawns from adding the platform twice.
            if (pieceTable == null || pieceTable.m_pieces.Contains(prefab))
            {
                return;
            }

            var pieceComponent = prefab.GetComponent<Piece>();
            pieceTable.m_pieces.Add(prefab);
        }
    }
}
