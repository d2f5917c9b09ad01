/*
 * Checks the start-up wiring once Play.Start has run. It expects one plugin instance, the exact
 * sets of Harmony-patched methods and routed RPC names, and the bundle's prefabs registered in
 * both ObjectDB and ZNetScene.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Valheim_Leylines.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderAddsThePluginWhosePatchesRegisterTheRoutedRpcs()
        {
            Play.Start();

            Assert.Single(Resources.FindObjectsOfTypeAll(typeof(LeylinesPlugin)));
            Assert.Equal(
                new[] { "ObjectDB.Awake", "Player.OnSpawned", "PlayerController.TakeInput", "Talker.Say", "Terminal.InitTerminal", "ZNet.Awake", "ZNetScene.Awake", "ZNetScene.Destroy" },
                Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.Equal(
                new[] { "AddLeyline", "LeylineRequest", "LeylineResponse", "RemoveLeyline", "RequestGodTeleport", "RequestLeylineList" },
                ZRoutedRpc.instance.m_functions.Keys.OrderBy(n => n, System.StringComparer.Ordinal));
        }

        [Fact]
        public void BundleLoadsOnceIntoObjectDBAndZNetScene()
        {
            Play.Start();

            // Assert.Single shows the shard was added to ObjectDB exactly once.
            var shard = Assert.Single(ObjectDB.instance.m_items);
            Assert.Equal("LeylineShard", shard.name);
            Assert.Same(shard, ObjectDB.instance.m_itemByHash["LeylineShard".GetStableHashCode()]);
            Assert.Same(shard, ZNetScene.instance.GetPrefab("LeylineShard"));
            var platform = ZNetScene.instance.GetPrefab("Leyline_Platform");
            Assert.Same(Assets.leylinePrefab, platform);
            Assert.Single(platform.GetComponentsInChildren<Leyline>());
            Assert.NotNull(platform.GetComponent<Location>());
            Assert.NotNull(platform.GetComponent<ZNetView>());
            // The ready and teleport effects are expected to be the vfx prefabs already registered
            // in ZNetScene under these names.
            Assert.Same(ZNetScene.instance.GetPrefab("vfx_Potion_stamina_medium"), Assets.readyVfxPrefab);
            Assert.Same(ZNetScene.instance.GetPrefab("vfx_StaminaUpgrade"), Assets.teleportVfxPrefab);
            // Assert.Same would also pass if both values were null, so the teleport prefab is
            // checked separately.
            Assert.NotNull(Assets.teleportVfxPrefab);
        }

        [Fact]
        public void PlatformJoinsTheHammersTableOnce()
        {
            Play.Start();
            // A second OnSpawned call checks that the platform is not added to the hammer's piece
            // table twice.
            Player.m_localPlayer.OnSpawned();

            var table = (PieceTable)Assert.Single(Resources.FindObjectsOfTypeAll(typeof(PieceTable)));
            Assert.Equal(new[] { Assets.leylinePrefab }, table.m_pieces);
        }
    }
}
