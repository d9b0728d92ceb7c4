// Stand-in for BepInEx, the plug-in loader: only the members that Plugin.cs and the start use.
using System;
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

    public static class Paths
    {
        // The start sets this to <game folder>/BepInEx/plugins.
        public static string PluginPath;
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info:{sourceName}] {data}");
        }

        public void LogError(object data)
        {
            Console.WriteLine($"[Error:{sourceName}] {data}");
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().Name);
        }
    }
}
