using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Valheim_Leylines.Example;

namespace Valheim_Leylines.Tests
{
    // Starts as the example starts and acts through its lines; what the game shows is kept in Output.
    static class Play
    {
        public static StringWriter Output = new StringWriter();

        public static void Start(bool localPlayer = true)
        {
            Console.SetOut(Output);
            Program.Start(localPlayer);
        }

        public static string Do(params string[] lines)
        {
            return Shown(() => Array.ForEach(lines, Program.Handle));
        }

        public static string Shown(Action action)
        {
            var before = Output.ToString().Length;
            action();
            return Output.ToString().Substring(before);
        }

        public static Leyline Conduit(string key)
        {
            return Resources.FindObjectsOfTypeAll(typeof(Leyline)).Cast<Leyline>().Single(l => l.GetComponent<ZNetView>().IsValid() && l.GetText() == key);
        }

        public static ZDO Zdo(string key)
        {
            return ZDOMan.instance.GetZDO(Conduit(key).GetZDOID());
        }

        // a conduit at x 0 z, keyed in god mode, with the player standing on it
        public static void Build(string key, float x, float z, float yaw = 0)
        {
            Do(FormattableString.Invariant($"build {x} 0 {z} {yaw}"), FormattableString.Invariant($"move {x} 0 {z}"), "use", key);
        }

        public static Vector3 Position => Player.m_localPlayer.transform.position;
    }
}
