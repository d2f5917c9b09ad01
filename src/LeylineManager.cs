/*
 * Keeps a static registry of leyline ZDOs by ZDOID and resolves spoken keys into teleport
 * destinations. Platforms announce themselves and their removal through the AddLeyline and
 * RemoveLeyline routed RPCs, and the server also fills the registry once from a full ZDO scan in
 * Initialize. A chat line from a player marked on an active platform becomes a LeylineRequest;
 * ProcessRequest applies the key and unstable-platform rules, and a LeylineResponse back to the
 * sender starts the local teleport. Admin console commands list the network or teleport straight
 * to a key after a server-side admin check.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valheim_Leylines
{
    public class LeylineManager
    {
        public static Leyline s_activeLeylineForLocalPlayer = null;
        /// <summary>
        /// Maps each fetched key to its ZDOID; a key shared by several platforms keeps the last one
        /// fetched.
        /// </summary>
        private static Dictionary<string, ZDOID> knownTags = new Dictionary<string, ZDOID>();
        /// <summary>
        /// Values are null for platforms whose ZDO was not available when they were added; lookups
        /// retry TryFetch on them.
        /// </summary>
        private static Dictionary<ZDOID, ZDO> leylineZDOs = new Dictionary<ZDOID, ZDO>();

        private static bool initialized = false;
        public static void Initialize()
        {
            List<ZDO> temp_leylineZDOs = new List<ZDO>();
            // Only the server scans, and only once; on clients the registry is filled only by the
            // AddLeyline RPCs they receive.
            if (ZNet.instance.IsServer() && !initialized)
            {
                // request zdos until we get our data
                int totalObjectsCount = 0;
                // The iterative query returns false until it has walked every ZDO, so this loop
                // blocks until the full list is collected.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                    Assets.leylinePrefabName, temp_leylineZDOs, ref totalObjectsCount));

                // build initial set
                foreach(var z in temp_leylineZDOs)
                {
                    leylineZDOs[z.m_uid] = TryFetch(z.m_uid);
                }
                Debug.Log(String.Format("LeylineManager::Initialize - found {0} Leyline ZDOs", leylineZDOs.Count));
                initialized = true;
            }
        }

        static void PerformAddInternal(ZDOID z)
        {
            leylineZDOs[z] = TryFetch(z);
        }

        public static ZDO SelectRandomDest(string[] dests)
        {
            List<ZDO> candidates = new List<ZDO>();
            foreach (var kvp in leylineZDOs)
            {
                var z = kvp.Value;
                // Keys match case-insensitively and unfetched entries are skipped; for dests ["a",
                // "B"] and platforms keyed "A", "b" and "c", the first two are candidates with
                // equal chance.
                if (z != null && Array.Exists(dests, s => s.ToLower() == z.GetString(Leyline.leylineZDOTag).ToLower()))
                {
                    candidates.Add(z);
                }
            }

            if (candidates.Count > 0)
            {
                // Random.Range with ints excludes the upper bound, so every index is reachable.
                return candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }
            return null;
        }

        public static ZDO TryFetch(ZDOID z)
        {
            var zdo = ZDOMan.instance.GetZDO(z);
            if (zdo == null)
            {
                // Asks for the missing ZDO and returns null for now; callers store or skip the
                // null and retry later.
                ZDOMan.instance.RequestZDO(z);
                return null;
            }
            knownTags[zdo.GetString(Leyline.leylineZDOTag)] = z;
            return zdo;
        }

        public static ZDO ProcessRequest(ZDOID src, Vector3 playerPos, string target, bool adminCMD)
        {
            // Makes a server that has not yet scanned do so before its first lookup.
            Initialize();
            if(string.IsNullOrEmpty(target))
            {
                return null;
            }

            var targetLower = target.ToLower();
            ZDO srcZDO;
            // A source not in the registry, ZDOID.None included, leaves srcZDO null.
            leylineZDOs.TryGetValue(src, out srcZDO);
            ZDO dest = null;
            List<ZDOID> removeMe = new List<ZDOID>();
            foreach (var kvp in leylineZDOs)
            {
                var z = kvp.Value;
                if (z == null)
                {
                    // Entries added before their ZDO was available are fetched again here, and
                    // ones still missing are skipped.
                    z = TryFetch(kvp.Key);
                    if (z == null)
                    {
                        continue;
                    }
                    else
                    {
                        removeMe.Add(kvp.Key);
                    }
                }

                var zDestTag = z.GetString(Leyline.leylineZDOTag);
                // Keys compare case-insensitively, and with duplicate keys the last matching entry
                // in dictionary order wins.
                if (!string.IsNullOrEmpty(zDestTag) && zDestTag.ToLower() == targetLower)
                {
                    dest = z;
                }
            }

            // Admin requests skip every source and unstable-platform rule.
            if (adminCMD)
            {
                return dest;
            }

            // src was destroyed
            if (srcZDO == null)
            {
                return null;
            }


            // An unstable source fires only when the spoken key is its own: saying "home" on a
            // platform keyed "home" passes here and is redirected below.
            if (!string.IsNullOrEmpty(srcZDO.GetString(Leyline.leylineRandomDest)) && srcZDO != dest)
            {
                // src points at a random leyline, so it can't enter this one
                return null;
            }

            if (dest != null && dest != srcZDO && !string.IsNullOrEmpty(dest.GetString(Leyline.leylineRandomDest)))
            {
                // dest points at a random leyline, so nobody else can enter
                return null;
            }

            // The spoken key is replaced by a random pick from the source's list, or by null if
            // none of those keys exist.
            if (srcZDO != null && !string.IsNullOrEmpty(srcZDO.GetString(Leyline.leylineRandomDest)))
            {
                var dests = Leyline.GetRandomDests(srcZDO);
                dest = SelectRandomDest(dests); // dest can be null or an actual leyline
            }


            // Rejects teleporting to the source itself, which also covers a random pick landing
            // back on it.
            if (srcZDO == dest)
            {
                return null;
            }

            return dest;
        }

        public static void RPC_RequestTeleport(long sender, ZDOID id, Vector3 playerPos, string target)
        {
            var dest = ProcessRequest(id, playerPos, target, false);
            if (dest != null)
            {
                var euler = dest.GetRotation().eulerAngles;
                // Only the yaw is kept, so a platform tilted to (10, 90, 5) sends the player
                // upright facing (0, 90, 0).
                var rot = Quaternion.Euler(0.0f, euler.y, 0.0f);

                // The reply is routed only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LeylineResponse", new object[]
                {
                    dest.GetPosition(),
                    rot
                });
            }
        }

        public static void RPC_TeleportResponse(long sender, Vector3 pos, Quaternion rot)
        {
            Leyline.ActivateLeyline(pos, rot);
        }

        static void RPC_AddLeyline(long sender, ZDOID z)
        {
            PerformAddInternal(z);
        }

        static void RPC_RemoveLeyline(long sender, ZDOID z)
        {
            leylineZDOs.Remove(z);
        }

        public static void AddLeyline(ZDOID z)
        {
            // Platforms call these from Start and from the ZNetScene.Destroy patch; the registered
            // handlers store or drop the id in the receiving peer's registry.
            ZRoutedRpc.instance.InvokeRoutedRPC("AddLeyline", new object[] { z });
        }

        public static void RemoveLeyline(ZDOID z)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC("RemoveLeyline", new object[] { z });
        }

        public static void RPC_RequestGodTeleport(long sender, string dest)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            var peer = ZNet.instance.GetPeer(sender);

            if(!IsAdminRPC(peer))
            {
                ZNet.instance.RemotePrint(peer?.m_rpc, "You are not admin");
                return;
            }

            // ZDOID.None as source with admin mode returns the key's platform regardless of the
            // unstable rules.
            var targetZDO = ProcessRequest(ZDOID.None, Vector3.zero, dest, true); // do all verification on server first
            if (targetZDO != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "LeylineResponse", new object[]
                {
                    targetZDO.GetPosition(),
                    targetZDO.GetRotation()
                });
            }
            else
            {
                ZNet.instance.RemotePrint(peer?.m_rpc, "Couldn't find leyline: " + dest);
            }
        }

        public static void ConsiderTeleport(string text)
        {
            // Every chat line is checked, and the marked platform must still be online with the
            // player in range when the line is spoken.
            if (s_activeLeylineForLocalPlayer != null &&
                s_activeLeylineForLocalPlayer.IsOnline() &&
                s_activeLeylineForLocalPlayer.ProximityCheck(Player.m_localPlayer.transform.position))
            {
                // The spoken text itself is the destination key.
                ZRoutedRpc.instance.InvokeRoutedRPC("LeylineRequest", new object[]
                    {
                        s_activeLeylineForLocalPlayer.GetZDOID(),
                        Player.m_localPlayer.transform.position,
                        text
                    });
            }
            else
            {
                // we moved away from the conduit without teleporting
                s_activeLeylineForLocalPlayer = null;
            }
        }

        public static void RPC_RequestLeylineList(long sender)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }
            var peer = ZNet.instance.GetPeer(sender);

            if (!IsAdminRPC(peer))
            {
                ZNet.instance.RemotePrint(peer?.m_rpc, "You are not admin");
                return;
            }

            Initialize();

            // The header total counts every registry entry, including ones whose ZDO cannot be
            // fetched and so are left out of the lines and counts below.
            string str = String.Format("=== Leyline Network ({0} conduits) ===\n", leylineZDOs.Count);
            int onlineCount = 0;
            int damagedCount = 0;
            int unkeyedCount = 0;
            string body = "";
            List<ZDOID> removeMe = new List<ZDOID>();
            foreach(var kvp in leylineZDOs)
            {
                var z = kvp.Value;
                if(z == null)
                {
                    z = TryFetch(kvp.Key);
                    if (z == null)
                    {
                        continue;
                    }
                    else
                    {
                        removeMe.Add(kvp.Key);
                    }
                }

                var zKey = z.GetString(Leyline.leylineZDOTag);
                var damaged = Leyline.IsDamaged(z);
                var keystr = string.IsNullOrEmpty(zKey) ? "<keyless platform>" : zKey;
                // A keyless platform reads DISCONNECTED, and a keyed one reads ONLINE unless
                // damaged.
                var ststr = !string.IsNullOrEmpty(zKey) ?
                    (!damaged ? "<color=green>[ONLINE]</color>" : "<color=orange>[DAMAGED]</color>") :
                    "<color=red>[DISCONNECTED]</color>";
                var unstr = !string.IsNullOrEmpty(z.GetString(Leyline.leylineRandomDest)) ? "<color=purple>[UNSTABLE]</color>" : "";
                body += keystr + " -> " + z.GetPosition().ToString() + " :: " + ststr + " " + unstr + "\n";
                if (string.IsNullOrEmpty(zKey))
                {
                    unkeyedCount++;
                }
                else
                {
                    if (damaged)
                    {
                        damagedCount++;
                    }
                    else
                    {
                        onlineCount++;
                    }
                }
            }
            str += String.Format("{0} <color=green>[ONLINE]</color> conduits\n", onlineCount);
            str += String.Format("{0} <color=orange>[DAMAGED]</color> conduits\n", damagedCount);
            str += String.Format("{0} <color=red>[DISCONNECTED]</color> conduits\n", unkeyedCount);
            str += "------\n" + body + "------\n";

            ZNet.instance.RemotePrint(peer?.m_rpc, str);
        }

        public static bool IsAdminRPC(ZNetPeer peer)
        {
            // A null peer on a server with a local player is the host itself and counts as admin.
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null && peer == null)
            {
                return true;
            }
            if (ZNet.instance.m_adminList == null)
            {
                return false;
            }
            if (peer == null || peer.m_rpc == null || peer.m_rpc.GetSocket() == null)
            {
                return false;
            }
            // Other peers need their socket host name in the admin list; a peer without a socket
            // is refused.
            return ZNet.instance.m_adminList.Contains(peer.m_rpc.GetSocket().GetHostName());
        }

        public static void RegisterRPC()
        {
            // Handler names here must match the strings passed to InvokeRoutedRPC throughout this
            // code.
            ZRoutedRpc.instance.Register("AddLeyline", new Action<long, ZDOID>(RPC_AddLeyline));
            ZRoutedRpc.instance.Register("RemoveLeyline", new Action<long, ZDOID>(RPC_RemoveLeyline));
            ZRoutedRpc.instance.Register("LeylineRequest", new Action<long, ZDOID, Vector3, string>(RPC_RequestTeleport));
            ZRoutedRpc.instance.Register("LeylineResponse", new Action<long, Vector3, Quaternion>(RPC_TeleportResponse));
            ZRoutedRpc.instance.Register("RequestLeylineList", new Action<long>(RPC_RequestLeylineList));
            ZRoutedRpc.instance.Register("RequestGodTeleport", new Action<long, string>(RPC_RequestGodTeleport));
        }

        [HarmonyPatch(typeof(Talker), "Say")]
        static class Talker_Say_Patch
        {
            static void Postfix(Talker.Type type, string text)
            {
                // Postfix on every Talker.Say, so each spoken line is offered as a teleport key.
                ConsiderTeleport(text);
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        public static class Terminal_Patch
        {
            public static void Postfix()
            {
                new Terminal.ConsoleCommand("leylines", "", delegate (Terminal.ConsoleEventArgs args)
                {
                    // Sends the list request; the report comes back as printed text.
                    ZRoutedRpc.instance.InvokeRoutedRPC("RequestLeylineList");
                }, true);

                new Terminal.ConsoleCommand("leyline_tp", "", delegate (Terminal.ConsoleEventArgs args)
                {
                    if (args.Args.Length > 1)
                    {
                        // Args[0] is the command itself, so "leyline_tp home base" rejoins the
                        // rest into the key "home base".
                        var dest = String.Join(" ", (IEnumerable<string>)new ArraySegment<string>(args.Args, 1, args.Args.Length - 1));
                        ZRoutedRpc.instance.InvokeRoutedRPC("RequestGodTeleport", new object[] { dest });
                    }
                }, true);
            }
        }
    }
}
