// Stand-in for the mod loader's plugin API and loader (not the loader itself).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = "";
    }

    // Info, Config and Logger are there before Awake, as the loader sets them up.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            // Without a BepInPlugin attribute this stub leaves Info, Config and Logger null;
            // BepInEx throws an InvalidOperationException instead.
            if (meta == null) return;
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every plugin assembly in the folder first, then creates each plugin on its own
        // GameObject, so that its Awake runs.
        public static void Start(string pluginsPath, string configPath)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            var found = new List<Type>();
            foreach (string file in Directory.GetFiles(pluginsPath, "*.dll"))
            {
                Assembly assembly = Assembly.LoadFrom(file);
                foreach (Type type in assembly.GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = file };
                    found.Add(type);
                }
            }
            // Plugins start in the order they were found, each on its own GameObject; BepInEx
            // sorts them by BepInDependency and puts them all on one manager object.
            foreach (Type type in found)
                new GameObject(type.Name).AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace HarmonyLib
{
    // HarmonyX's UnpatchSelf, over Lib.Harmony.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
