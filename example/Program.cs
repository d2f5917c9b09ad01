// The example: plays the game's part around the plug-in. It loads the plug-in through the loader's stand-in,
// runs the game's start, then takes one of the player's actions from each line of standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Valheim_Leylines.Example
{
    public static class Program
    {
        /// <summary>
        /// Runs the start with a local player, then one Handle per input line until standard input
        /// ends; each Handle ends with one more frame of game time.
        /// </summary>
        public static void Main()
        {
            Start(true);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Handle(line);
            }
        }

        public static void Start(bool localPlayer)
        {
            // The plug-in is loaded before StartGame wakes ZNet, because the postfix that
            // registers the RPCs can only fire on a ZNet.Awake that runs after patching.
            PluginLoader.Load(Path.Combine(AppContext.BaseDirectory, "Leylines.dll"));
            Game.StartGame(localPlayer);
            // Advance(0) still runs one frame, so each new behaviour's Start has run before the
            // first command.
            Time.Advance(0);
        }

        // One action of the player's, then a frame passes.
        public static void Handle(string line)
        {
            var player = Player.m_localPlayer;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // While a text box is open, the whole raw line goes to it as typed text, spaces
            // included, even when it starts with a command word.
            if (TextInput.IsVisible())
            {
                TextInput.instance.OnEnter(line);
            }
            else if (words.Length == 0)
            {
            }
            else if (words[0] == "god")
            {
                player.m_godMode = !player.m_godMode;
                Console.WriteLine("God mode " + (player.m_godMode ? "on" : "off"));
            }
            else if (words[0] == "build")
            {
                // StartGame makes the hammer table as an asset, so only FindObjectsOfTypeAll,
                // which returns assets as well, can reach it.
                var table = Resources.FindObjectsOfTypeAll(typeof(PieceTable)).Cast<PieceTable>().First(t => t.gameObject.name == "_HammerPieceTable");
                var prefab = table.m_pieces.Find(p => p.name == Assets.leylinePrefabName);
                if (prefab == null)
                {
                    Console.WriteLine("The hammer has no " + Assets.leylinePrefabName);
                }
                else
                {
                    // Form is build x y z [yaw], with yaw in degrees about the up axis and 0 when
                    // left out; "build 10 0 5 90" places the piece at (10, 0, 5), turned 90°. At
                    // least three numbers must follow the word.
                    player.PlacePiece(prefab.GetComponent<Piece>(), Point(words), Quaternion.Euler(0, words.Length > 4 ? Number(words[4]) : 0, 0));
                }
            }
            else if (words[0] == "move")
            {
                // Moves are dropped with a message whenever the controller holds input.
                if (player.GetComponent<PlayerController>().TakeInput())
                {
                    player.transform.position = Point(words);
                }
                else
                {
                    Console.WriteLine("Input is held");
                }
            }
            else if (words[0] == "use" || words[0] == "look" || words[0] == "remove")
            {
                // use, look and remove all act on whatever GetHoverObject picks: the nearest
                // hoverable object within m_maxInteractDistance.
                var hover = player.GetHoverObject();
                if (hover == null)
                {
                    Console.WriteLine("No conduit in reach");
                }
                else if (words[0] == "use")
                {
                    // Both flags false make this one plain press: not held, not the alternate
                    // action.
                    hover.GetComponent<Interactable>().Interact(player, false, false);
                }
                else if (words[0] == "look")
                {
                    Console.WriteLine(hover.GetComponent<Hoverable>().GetHoverText());
                }
                else
                {
                    // Removal goes through ZNetScene, so the object's ZDO is dropped along with
                    // the object.
                    ZNetScene.instance.Destroy(hover);
                }
            }
            else if (words[0] == "say")
            {
                // The words were split with empty entries removed, so runs of spaces in the spoken
                // text shrink to single spaces.
                player.GetComponent<Talker>().Say(Talker.Type.Normal, string.Join(" ", words.Skip(1)));
            }
            else if (words[0] == "carry")
            {
                player.m_carriesUnteleportable = !player.m_carriesUnteleportable;
                Console.WriteLine(player.m_carriesUnteleportable ? "You carry something that can't be teleported" : "You carry nothing that can't be teleported");
            }
            else if (words[0] == "wait")
            {
                // The frame at the end of every command comes on top of this, so "wait 1" moves
                // the clock 50 + 1 frames, about 1.02 s.
                Time.Advance(Number(words[1]));
            }
            else if (words[0] == "where")
            {
                Console.WriteLine(player.transform.position);
            }
            else
            {
                // Any other line goes to the console, so commands registered through
                // Terminal.ConsoleCommand run from here.
                Terminal.TryRunCommand(line);
            }
            // Every line ends with one frame, even an empty one or one typed into a text box.
            Time.Advance(0);
        }

        private static float Number(string word)
        {
            // The invariant culture keeps the dot as the decimal sign whatever the machine's
            // locale; text that is not a number throws FormatException.
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        private static Vector3 Point(string[] words)
        {
            // Words 1 to 3 become x, y and z; word 0, the command, is skipped.
            return new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
        }
    }
}
