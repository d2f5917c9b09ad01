/*
 * Exercises a single leyline conduit through the Play harness. Each test calls Play.Start for a
 * fresh session, drives it with text commands such as build, use, god, move and wait, and then
 * checks the conduit's ZDO fields, its Location ward, its hover text and its visual effects. Keys
 * and flags are set by answering the Leyline Key prompt that follows a use in god mode. Answers
 * starting with a double underscore act as commands rather than as keys.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Valheim_Leylines.Tests
{
    public class ConduitTests
    {
        [Fact]
        public void PlacedPlatformStartsAsANetworkedConduitWithItsWardRestored()
        {
            Play.Start();
            var go = Object.Instantiate(Assets.leylinePrefab, new Vector3(3, 0, 4), Quaternion.identity);
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            // The ward float is written straight into the ZDO before any command runs, and the
            // Location radius is then expected to match it.
            zdo.Set(Leyline.leylineZDOWarded, 5.0f);

            Assert.Contains("=== Leyline Network (1 conduits) ===", Play.Do("leylines"));
            Assert.Equal("Leyline_Platform", zdo.m_prefab);
            Assert.Equal(new Vector3(3, 0, 4), zdo.GetPosition());
            Assert.Equal(5.0f, go.GetComponent<Location>().m_exteriorRadius);
            Assert.True(go.GetComponent<Location>().m_noBuild);
        }

        [Fact]
        public void UsingAConduitInGodModeSetsItsKeyAndFlags()
        {
            Play.Start();
            Play.Do("build 0 0 0");
            // Outside god mode the test expects a use to print nothing and to open no text prompt.
            Assert.Equal("", Play.Do("use"));
            Assert.False(TextInput.IsVisible());

            Assert.Equal("God mode on\nLeyline Key:\n", Play.Do("god", "use"));
            // The answer is cut to its first twenty characters, so the conduit is then found under
            // the key 'a key longer than tw'.
            Play.Do("a key longer than twenty letters");
            var leyline = Play.Conduit("a key longer than tw");
            Assert.True(leyline.IsOnline());

            // Each __r answer adds a random destination in order, and __dmg toggles the damaged
            // flag; the second __dmg below brings it back online.
            Play.Do("use", "__r home", "use", "__r mine", "use", "__dmg");
            Assert.Equal(new[] { "home", "mine" }, Leyline.GetRandomDests(Play.Zdo("a key longer than tw")));
            Assert.True(leyline.IsDamaged());
            Play.Do("use", "__dmg");
            Assert.True(leyline.IsOnline());

            // An empty answer clears the key, and a keyless conduit is expected to be offline.
            Play.Do("use", "");
            Assert.False(leyline.IsOnline());
        }

        [Fact]
        public void WardRadiusIsHeldToFiftyMetresAndForbidsBuildingInside()
        {
            Play.Start();
            // The ward answer 99 is held to 50 in both the Location radius and the stored ZDO
            // float, so building at 49 m falls inside the ward and is refused.
            Play.Do("god", "build 0 0 0", "use", "__w 99");
            var location = Play.Conduit("").GetComponent<Location>();
            Assert.Equal(50.0f, location.m_exteriorRadius);
            Assert.Equal(50.0f, Play.Zdo("").GetFloat(Leyline.leylineZDOWarded));
            Assert.Contains("You can't build here", Play.Do("build 49 0 0"));

            // A negative radius is held to 0, which also clears m_noBuild, so the platform at 5 m
            // can be placed.
            Play.Do("use", "__w -3");
            Assert.Equal(0.0f, location.m_exteriorRadius);
            Assert.False(location.m_noBuild);
            Play.Do("build 5 0 0");
            // Two conduits were built; the one subtracted is the Leyline on the prefab asset,
            // since FindObjectsOfTypeAll also counts loaded assets.
            Assert.Equal(2, Resources.FindObjectsOfTypeAll(typeof(Leyline)).Length - 1);
        }

        [Fact]
        public void HoverTextShowsKeyAndStatusInGodModeOnly()
        {
            Play.Start();
            Play.Do("god", "build 0 0 0");
            // In god mode the hover text starts with the key, or <no key>, and a bracketed status.
            Assert.StartsWith("Leyline Conduit: <no key> [OFFLINE]\n", Play.Do("look"));

            Play.Do("use", "home", "use", "__w 5", "use", "__r mine", "use", "__r far");
            var text = Play.Do("look");
            Assert.StartsWith("Leyline Conduit: home [ONLINE]\n", text);
            // Random targets are listed in the order they were added.
            Assert.Contains("\nWarded radius: 5m\nRandom targets: [mine, far]", text);
            Play.Do("use", "__dmg");
            Assert.StartsWith("Leyline Conduit: home [DAMAGED]\n", Play.Do("look"));

            Play.Do("god");
            // Outside god mode the key, status and ward are hidden, leaving only the unstable and
            // damaged markers.
            Assert.Equal("Leyline Conduit (unstable) (damaged)\n", Play.Do("look"));
        }

        [Fact]
        public void StandingOnAConduitReadiesItAndCarryingBlocksIt()
        {
            Play.Start();
            Play.Do("god", "build 2 0 0", "move 2 0 3", "use", "home");
            var zdo = Play.Zdo("home");
            // The ready effect is expected 0.3 m above the platform at x=2.
            var readyAt = new Vector3(2, 0.3f, 0);

            // After 1.5 s on the platform the conduit sets leyline_active, enables the ready
            // particles and pushes the green emission above 2.
            Assert.Contains("You feel the energy well of a leyline beneath your feet", Play.Do("move 2 0 0", "wait 1.5"));
            Assert.True(zdo.GetBool("leyline_active"));
            var ready = Resources.FindObjectsOfTypeAll(typeof(ParticleSystem)).Cast<ParticleSystem>().Single(p => Vector3.Distance(p.transform.position, readyAt) < 0.01f);
            Assert.True(ready.emission.enabled);
            var glow = Play.Conduit("home").GetComponent<MeshRenderer>().material;
            Assert.True(glow.GetColor("_EmissionColor").g > 2.0f);

            // Stepping off clears leyline_active and stops the particles within a second.
            Play.Do("move 2 0 3", "wait 1");
            Assert.False(zdo.GetBool("leyline_active"));
            Assert.False(ready.emission.enabled);

            // While the player carries something, stepping on sets leyline_blocked instead of
            // leyline_active, and the glow turns red (r above 4, g below 0.1).
            Assert.Contains("The leyline recoils from something you carry", Play.Do("carry", "move 2 0 0", "wait 1.5"));
            Assert.True(zdo.GetBool("leyline_blocked"));
            Assert.False(zdo.GetBool("leyline_active"));
            Assert.True(glow.GetColor("_EmissionColor").r > 4.0f);
            Assert.True(glow.GetColor("_EmissionColor").g < 0.1f);
        }
    }
}
