/*
 * Entry point of the mod. On load it binds the settings, registers the texts and applies every
 * Harmony patch in the assembly, and it removes those patches again when destroyed.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace StarbornBreeding
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class StarbornBreedingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.starbornbreeding";
        public const string PluginName = "Starborn Breeding";
        public const string PluginVersion = "1.0.3";

        private Harmony _harmony;

        public static StarbornBreedingPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        public static string AssetPath(string fileName)
        {
            // Falls back to a relative Assets path when PluginDir is not yet set.
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            // Log is set first because the config parsing and the patches write to it.
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Config is bound before patching, so patched methods find their entries already
            // created.
            Cfg.Bind(Config);
            Lang.Register();

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(StarbornBreedingPlugin).Assembly);

            StarbornBreeding.Dev.SelfTest.TryStart(gameObject);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
