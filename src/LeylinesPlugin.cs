/*
 * On load the plug-in applies every Harmony patch in its own assembly, among them a postfix that
 * registers LeylineManager's RPCs each time ZNet wakes.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace Valheim_Leylines
{
    [BepInPlugin("leylines", "Leylines", "1.0.0")]
    public class LeylinesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("leylines").PatchAll(Assembly.GetExecutingAssembly());
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class ZNet_Awake_Patch
        {
            static void Postfix()
            {
                LeylineManager.RegisterRPC();
            }
        }
    }
}
