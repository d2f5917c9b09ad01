/*
 * Covers travel between conduits. A player readies a keyed, online conduit by standing on it, says
 * another conduit's key, has input held through a delay of about two seconds, and then arrives at
 * the target. Each test builds conduits at spaced x positions with Play.Build and checks
 * Play.Position after waits. Most cases are requests that must leave the player where they stand.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Valheim_Leylines.Tests
{
    public class RoutingTests
    {
        [Fact]
        public void SayingAnotherConduitsKeyTeleportsThePlayerThere()
        {
            Play.Start();
            Play.Do("god");
            Play.Build("home", 0, 0);
            // The fourth argument is the conduit's yaw, which the player is expected to take on
            // arrival.
            Play.Build("mine", 20, 0, 90);
            var profile = Game.instance.GetPlayerProfile();

            // One second on home readies it before speaking; the key is matched regardless of
            // case.
            Play.Do("move 0 0 0", "wait 1", "say MINE");
            // During the delay, movement input is refused with a message.
            Assert.Contains("Input is held", Play.Do("move 5 0 5"));
            Play.Do("wait 2");
            Assert.Equal(new Vector3(20, 0, 0), Play.Position);
            Assert.Equal(90.0f, Player.m_localPlayer.transform.rotation.eulerAngles.y, 3);
            // The custom spawn point moves to the first destination; the return trip below leaves
            // it at x=20.
            Assert.Equal(new Vector3(20, 0, 0), profile.m_customSpawnPoint);
            Assert.Equal(2, Resources.FindObjectsOfTypeAll(typeof(ParticleSystem)).Count(p => p.name == "vfx_StaminaUpgrade"));

            Play.Do("wait 1", "say home", "wait 2");
            Assert.Equal(Vector3.zero, Play.Position);
            Assert.Equal(new Vector3(20, 0, 0), profile.m_customSpawnPoint);

            // the player dies during the delay; the next one spawns free
            Play.Do("wait 1", "say mine");
            // Replacing the player during the delay must not carry the held input over to the new
            // one.
            ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
            Game.SpawnPlayer();
            Assert.True(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());
        }

        [Fact]
        public void RequestsThatCannotBeRoutedLeaveThePlayerStanding()
        {
            Play.Start();
            Play.Do("god");
            Play.Build("home", 0, 0);
            Play.Build("mine", 20, 0);
            Play.Build("chaos", 40, 0);
            Play.Do("use", "__r home");
            Play.Build("broken", 60, 0);
            Play.Do("use", "__dmg", "build 80 0 0");

            Play.Do("move 0 0 0", "wait 1");
            // None of these moves the player: the key names no conduit, names the conduit already
            // stood on, or names the unstable one.
            foreach (var key in new[] { "nowhere", "home", "chaos" })
            {
                Play.Do("say " + key, "wait 2.1");
                Assert.Equal(Vector3.zero, Play.Position);
            }
            // The damaged conduit at 60 and the keyless one at 80 both refuse to send a rider to
            // mine.
            foreach (var x in new[] { 60, 80 })
            {
                Play.Do("move " + x + " 0 0", "wait 1", "say mine", "wait 2.1");
                Assert.Equal(new Vector3(x, 0, 0), Play.Position);
            }
            // Stepping off to x=1 after readying home, before speaking, leaves the request
            // unrouted.
            Play.Do("move 0 0 0", "wait 1", "move 1 0 0", "say mine", "wait 2.1");
            Assert.Equal(new Vector3(1, 0, 0), Play.Position);
        }

        [Fact]
        public void UnstableConduitTakesItsRiderToOneOfItsTargets()
        {
            Play.Start();
            Play.Do("god");
            Play.Build("home", 0, 0);
            Play.Build("mine", 20, 0);
            Play.Build("chaos", 40, 0);
            // The key gone names no conduit, so only home and mine are reachable among chaos's
            // targets.
            Play.Do("use", "__r home", "use", "__r mine", "use", "__r gone", "wait 1");

            Play.Do("say home", "wait 2.1");
            Assert.Equal(new Vector3(40, 0, 0), Play.Position);
            Play.Do("say chaos", "wait 2.1");
            // From chaos the rider lands on home or mine; the unresolved gone is never chosen.
            Assert.Contains(Play.Position, new[] { Vector3.zero, new Vector3(20, 0, 0) });
        }

        [Fact]
        public void RemovedConduitIsNeitherListedNorReached()
        {
            Play.Start();
            Play.Do("god");
            Play.Build("home", 0, 0);
            Play.Build("mine", 20, 0);

            // Removing mine takes it off the listing and makes its key unreachable.
            Play.Do("remove");
            var listing = Play.Do("leylines");
            Assert.Contains("=== Leyline Network (1 conduits) ===", listing);
            Assert.DoesNotContain("mine", listing);
            Play.Do("move 0 0 0", "wait 1", "say mine", "wait 2.1");
            Assert.Equal(Vector3.zero, Play.Position);
        }
    }
}
