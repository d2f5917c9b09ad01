/*
 * Checks the admin console commands leylines and leyline_tp and the routed RPCs behind them,
 * RequestLeylineList and RequestGodTeleport. Other peers are simulated by adding ZNetPeer entries
 * and calling HandleRoutedRPC with their ids. Play.Shown captures the messages shown in reply.
 * Only peers on the admin list get answers; any other sender is told it is not admin.
 */
using UnityEngine;
using Xunit;

namespace Valheim_Leylines.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void AdminListsTheNetworkWithItsCounts()
        {
            Play.Start();
            Play.Do("god");
            Play.Build("home", 0, 0);
            Play.Build("chaos", 20, 0);
            Play.Do("use", "__r home");
            Play.Build("broken", 40, 0);
            // The keyless build at x=60 brings the network to four conduits: home and chaos
            // online, broken damaged, and one disconnected.
            Play.Do("use", "__dmg", "build 60 0 0");

            var listing = Play.Do("leylines");
            // The listing opens with the total and per-status counts, then gives one line per
            // conduit with its key, its position to two decimals and its coloured status.
            Assert.StartsWith("=== Leyline Network (4 conduits) ===\n2 <color=green>[ONLINE]</color> conduits\n1 <color=orange>[DAMAGED]</color> conduits\n1 <color=red>[DISCONNECTED]</color> conduits\n", listing);
            // chaos is marked unstable because it holds a random target; lines without that marker
            // end in a space.
            Assert.Contains("\nchaos -> (20.00, 0.00, 0.00) :: <color=green>[ONLINE]</color> <color=purple>[UNSTABLE]</color>\n", listing);
            Assert.Contains("\nbroken -> (40.00, 0.00, 0.00) :: <color=orange>[DAMAGED]</color> \n", listing);
            Assert.Contains("\n<keyless platform> -> (60.00, 0.00, 0.00) :: <color=red>[DISCONNECTED]</color> \n", listing);

            ZNet.instance.m_peers.Add(new ZNetPeer(2, "guest"));
            Assert.Equal("You are not admin\n", Play.Shown(() => ZRoutedRpc.instance.HandleRoutedRPC(2, "RequestLeylineList")));
        }

        [Fact]
        public void AdminTeleportsToAConduitByItsKey()
        {
            Play.Start();
            Play.Do("god");
            Play.Build("home", 0, 0);
            // The key is matched regardless of case, and the player is expected back at the origin
            // after about two seconds.
            Play.Do("god", "move 30 0 30", "leyline_tp HOME", "wait 2.1");
            Assert.Equal(Vector3.zero, Play.Position);

            Assert.Equal("Couldn't find leyline: nowhere\n", Play.Do("leyline_tp nowhere"));
            // With no key given, the command prints nothing.
            Assert.Equal("", Play.Do("leyline_tp"));

            ZNet.instance.m_peers.Add(new ZNetPeer(2, "guest"));
            Assert.Equal("You are not admin\n", Play.Shown(() => ZRoutedRpc.instance.HandleRoutedRPC(2, "RequestGodTeleport", "home")));
        }

        [Fact]
        public void DedicatedServerAnswersOnlyAdminPeers()
        {
            // Start(false) sets up a session with no local host answering, so every request
            // arrives as a routed RPC from a peer id.
            Play.Start(false);
            ZNet.instance.m_peers.Add(new ZNetPeer(2, "guest"));
            ZNet.instance.m_peers.Add(new ZNetPeer(3, "keeper"));
            ZNet.instance.m_adminList.Add("keeper");

            Assert.Equal("You are not admin\nYou are not admin\nYou are not admin\n", Play.Shown(() =>
            {
                ZRoutedRpc.instance.HandleRoutedRPC(2, "RequestLeylineList");
                ZRoutedRpc.instance.HandleRoutedRPC(2, "RequestGodTeleport", "home");
                // Sender 4 was never added as a peer, and it is refused just like the guest.
                ZRoutedRpc.instance.HandleRoutedRPC(4, "RequestLeylineList");
            }));
            // The admin gets a listing with zero conduits because none were built.
            Assert.StartsWith("=== Leyline Network (0 conduits) ===\n", Play.Shown(() => ZRoutedRpc.instance.HandleRoutedRPC(3, "RequestLeylineList")));
            Assert.Equal("Couldn't find leyline: home\n", Play.Shown(() => ZRoutedRpc.instance.HandleRoutedRPC(3, "RequestGodTeleport", "home")));
        }
    }
}
