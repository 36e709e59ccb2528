/*
 * Holds every setting of the mod as BepInEx config entries and turns the two free-text per-animal
 * tables into dictionaries. Bind must run first, because it creates the entries that GrowthFor and
 * Table read later. Both tables are parsed lazily and cached against the raw text they came from.
 * A changed table setting is therefore picked up on the next read without any change handler.
 * Edits to the five size settings instead trigger an immediate size refresh through
 * SettingChanged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using StarbornBreeding.Core;

namespace StarbornBreeding
{
    public static class Cfg
    {
        public static ConfigEntry<int> ChanceOneIn;
        public static ConfigEntry<string> ChancePerAnimal;
        public static ConfigEntry<bool> LuckCanRepeat;
        public static ConfigEntry<int> MaxStars;

        public static ConfigEntry<bool> FixStarSizes;
        public static ConfigEntry<float> StarGrowth;
        public static ConfigEntry<string> StarGrowthPerAnimal;
        public static ConfigEntry<float> MinStarStep;
        public static ConfigEntry<float> YoungCatchUp;

        public static ConfigEntry<bool> Announce;
        public static ConfigEntry<bool> ShowBlessing;

        /// <summary>
        /// Raw text the cached growth table was parsed from. It starts as null, so even an empty
        /// setting is parsed once on the first call, since an empty string differs from null.
        /// </summary>
        private static string _growthText;
        private static Dictionary<string, float> _growth = new Dictionary<string, float>();
        private static string _tableText;
        private static Dictionary<string, int> _table = new Dictionary<string, int>();

        /// <summary>
        /// Returns the size factor for a prefab. It reparses StarGrowthPerAnimal only when its text
        /// differs from the cached copy, and logs the rejected entries once per change. It then
        /// looks the prefab up with the global StarGrowth passed along. StarGrowth is read without
        /// a null check, so Bind must have run first.
        /// </summary>
        public static float GrowthFor(string prefab)
        {
            string text = StarGrowthPerAnimal?.Value ?? "";
            if (text != _growthText)
            {
                var ignored = new List<string>();
                _growth = StarSize.ParseTable(text, ignored);
                // The text is stored only after parsing, so the cached text always matches the
                // table held in _growth.
                _growthText = text;
                if (ignored.Count > 0)
                    StarbornBreedingPlugin.Log?.LogWarning("StarGrowthPerAnimal: ignored " +
                        string.Join(", ", ignored) + " (expected Prefab:N)");
            }
            return StarSize.GrowthFor(_growth, prefab, StarGrowth.Value);
        }

        public static void Bind(ConfigFile c)
        {
            // One shared attribute marks every luck and size entry as admin-only. The two client
            // entries further down get none, so each player sets those alone.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // The range allows 0. When the resolved chance is 0 or less, BirthLuck returns before
            // counting a roll.
            ChanceOneIn = c.Bind("1 - Luck", "ChanceOneIn", 30,
                new ConfigDescription(
                    "A newborn tame animal gains a star with a chance of 1 in this number: 30 means about one birth " +
                    "in thirty. 1 makes every birth lucky, 0 turns the luck off.",
                    new AcceptableValueRange<int>(0, 100000), adminOnly));
            ChancePerAnimal = c.Bind("1 - Luck", "ChancePerAnimal", "",
                new ConfigDescription(
                    "Own chances for single animals as \"Prefab:N\", comma separated, for example " +
                    "\"Wolf:20, Lox:50, Hen:0\". The parent's prefab name counts first, then the newborn's " +
                    "(Wolf_cub, ChickenEgg). 0 turns the luck off for that animal. Animals not listed use ChanceOneIn.",
                    null, adminOnly));
            LuckCanRepeat = c.Bind("1 - Luck", "LuckCanRepeat", true,
                new ConfigDescription(
                    "After a lucky roll the Norns roll once more at the same chance, and every success adds another " +
                    "star: at 1 in 30, two extra stars are 1 in 900. Off: never more than one extra star per birth.",
                    null, adminOnly));
            MaxStars = c.Bind("1 - Luck", "MaxStars", 2,
                new ConfigDescription(
                    "Luck never lifts a newborn above this many stars. Vanilla creatures show at most 2 stars; " +
                    "raise it only with a mod that knows higher levels. A parent already at the cap has young at " +
                    "the cap, as in vanilla.", new AcceptableValueRange<int>(1, 9), adminOnly));

            FixStarSizes = c.Bind("3 - Size", "FixStarSizes", true,
                new ConfigDescription(
                    "A star makes an animal bigger relative to its own model. The game sets a fixed size per star " +
                    "instead, so a 1-star hen shrinks to about half a hen and a 1-star bear cub (Bear Riding) is as " +
                    "big as a grown bear. Applies to every creature with stars, tame or wild.", null, adminOnly));
            StarGrowth = c.Bind("3 - Size", "StarGrowth", 1f,
                new ConfigDescription(
                    "How much each star adds to the size, times the game's own step: 1 = the game (hens, boars, " +
                    "wolves, asksvin +10 % per star, bears +30 % and +50 %), 2 = twice that (hen +20 %/+40 %), " +
                    "0 = stars do not change the size.", new AcceptableValueRange<float>(0f, 4f), adminOnly));
            StarGrowthPerAnimal = c.Bind("3 - Size", "StarGrowthPerAnimal", "",
                new ConfigDescription(
                    "Own StarGrowth for single animals as \"Prefab:N\", comma separated, for example " +
                    "\"Hen:2, Boar:1.5\". Young animals use their kind's value (Bjorn_cub uses Bjorn) unless " +
                    "listed themselves. Animals not listed use StarGrowth.", null, adminOnly));
            MinStarStep = c.Bind("3 - Size", "MinStarStep", 0.1f,
                new ConfigDescription(
                    "Every star makes a grown animal at least this much bigger (0.1 = +10 % per star), also animals " +
                    "the game does not scale (moose, lox). Before StarGrowth.",
                    new AcceptableValueRange<float>(0f, 0.5f), adminOnly));
            YoungCatchUp = c.Bind("3 - Size", "YoungCatchUp", 0.25f,
                new ConfigDescription(
                    "Young animals (cubs, piglets, chicks, calves) grow with their stars too: each star closes " +
                    "this part of the gap to a grown animal without stars. 0.25: a 2-star wolf cub is three " +
                    "quarters of a plain wolf. A young animal always stays smaller than a grown one.",
                    new AcceptableValueRange<float>(0f, 0.45f), adminOnly));
            // One handler serves all five size settings, so a change to any of them calls
            // StarSizes.Refresh at once. The luck settings need no handler because BirthLuck reads
            // them each time a birth is rolled.
            EventHandler size = (_, __) => StarbornBreeding.Gameplay.StarSizes.Refresh();
            MinStarStep.SettingChanged += size;
            YoungCatchUp.SettingChanged += size;
            FixStarSizes.SettingChanged += size;
            StarGrowth.SettingChanged += size;
            StarGrowthPerAnimal.SettingChanged += size;

            Announce = c.Bind("2 - Client", "Announce", true,
                "Show a message and play a chime when a lucky animal is born near you (within 64 m).");
            ShowBlessing = c.Bind("2 - Client", "ShowBlessing", true,
                "Lucky animals and eggs keep a line in their hover text that says how many stars they gained at birth.");
        }

        /// <summary>
        /// Per-animal one-in chances from ChancePerAnimal, cached like the growth table: reparsed
        /// only when the text changes, with rejected entries logged once per change. The same
        /// dictionary instance is returned until then, so all callers share it.
        /// </summary>
        public static Dictionary<string, int> Table
        {
            get
            {
                // A null entry, before Bind, reads as empty table text.
                string text = ChancePerAnimal?.Value ?? "";
                if (text != _tableText)
                {
                    var ignored = new List<string>();
                    _table = Luck.ParseTable(text, ignored);
                    _tableText = text;
                    if (ignored.Count > 0)
                        StarbornBreedingPlugin.Log?.LogWarning("ChancePerAnimal: ignored " +
                            string.Join(", ", ignored) + " (expected Prefab:N)");
                }
                return _table;
            }
        }
    }
}
