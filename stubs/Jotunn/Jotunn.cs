// Stand-in for the modding library (not the library): its id, attributes, texts and headless check.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    // The peers' version check is multiplayer and not rebuilt: the attribute only records the rule.
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // The texts become part of the game's Localization in that language.
        public void AddTranslation(string language, Dictionary<string, string> localization)
        {
            foreach (KeyValuePair<string, string> word in localization)
                Localization.instance.AddWord(language, word.Key, word.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly Jotunn.Entities.CustomLocalization m_localization = new Jotunn.Entities.CustomLocalization();

        public Jotunn.Entities.CustomLocalization GetLocalization() => m_localization;
    }

    public static class GUIManager
    {
        // A server started without graphics.
        public static bool IsHeadless()
        {
            string[] args = Environment.GetCommandLineArgs();
            return Array.IndexOf(args, "-batchmode") >= 0 || Array.IndexOf(args, "-nographics") >= 0;
        }
    }
}
