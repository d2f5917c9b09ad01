// Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, and a loader that finds
// the plug-in classes of an assembly by that attribute and adds each to a live object.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
    }

    public static class PluginLoader
    {
        public static void Load(string path)
        {
            var assembly = Assembly.LoadFrom(path);
            var manager = new GameObject("PluginLoader");
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    // a plug-in's settings file; the plug-in keeps no settings
    public class ConfigFile
    {
    }
}
