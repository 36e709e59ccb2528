/*
 * Builds one shared test world, once per process. The static constructor copies the two plugin
 * assemblies into a temporary plugins folder and starts the loader on it, with a config folder
 * beside it. It then creates the game singletons, the local player, and inactive prefabs wired
 * into breeding chains. Tests call Ensure to make sure that constructor has run, and then use
 * Spawn, Birth and EggData to make creatures, births and egg items in the live scene. HostTest
 * runs before every test: it clears what earlier tests left and resets each setting, so results do
 * not depend on chance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CluckFighters.Gameplay;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StarbornBreeding.Tests
{
    // Plays the host once for all tests: loads the plugins as the mod loader does and sets up the
    // game's singletons and prefabs.
    public static class Host
    {
        /// <summary>
        /// The process id keeps separate test runs out of each other's folder. The load test later
        /// reads the config file written under it.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "starborn-tests-" + Environment.ProcessId);
        public static readonly GameObject Wolf, Cub, Hen, Egg, Chick, Fighter;

        static Host()
        {
            string plugins = Path.Combine(Dir, "plugins");
            Directory.CreateDirectory(plugins);
            foreach (string dll in new[] { "StarbornBreeding.dll", "CluckFighters.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll), true);
            // Config files land in Dir/config, where the load test deletes the plugin's file to
            // see the defaults written again.
            Chainloader.Start(plugins, Path.Combine(Dir, "config"));

            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Game>();
            new ZRoutedRpc(true);
            var me = new GameObject("Player");
            me.AddComponent<ZNetView>();
            // Tests rely on this player staying alive: HostTest destroys every other character but
            // keeps players, and resets this player's inventory and station instead.
            Player.m_localPlayer = me.AddComponent<Player>();
            // The level-up effects, one of them networked.
            var playerPrefab = new GameObject("Player");
            playerPrefab.SetActive(false);
            // Only the sfx effect carries a ZNetView. The announce test expects a lucky birth to
            // clone the vfx and never the networked sfx.
            playerPrefab.AddComponent<Player>().m_skillLevelupEffects.m_effectPrefabs = new[] { Effect("vfx_levelup", false), Effect("sfx_levelup", true) };
            ZNetScene.instance.m_prefabs.Add(playerPrefab);

            // The numbers after the token are the model child's scale, then the level scale table.
            // The Hen's model is 2 with a table of 1.1 and 1.2, so a level 2 hen's model is 2 ×
            // 1.1 = 2.2.
            Wolf = Creature("Wolf", "$enemy_wolf", 1f, 1.1f, 1.2f);
            Cub = Creature("Wolf_cub", "$enemy_wolfcub", 1f);
            Hen = Creature("Hen", "$enemy_hen", 2f, 1.1f, 1.2f);
            Chick = Creature("Chicken", "$enemy_chicken", 1f);
            Fighter = Creature("HenFighter", "$enemy_henfighter", 1f);
            Egg = EggItem("ChickenEgg", "$item_chicken_egg", Chick);
            // The chains are: Wolf breeds Cub, which grows into Wolf; Hen lays Egg, which hatches
            // Chick, which grows into Hen; HenBrood turns a Hen into Fighter.
            Wolf.AddComponent<Procreation>().m_offspring = Cub;
            Cub.AddComponent<Growup>().m_grownPrefab = Wolf;
            Hen.AddComponent<Procreation>().m_offspring = Egg;
            Hen.AddComponent<HenBrood>().m_fighterPrefab = Fighter;
            Chick.AddComponent<Growup>().m_grownPrefab = Hen;
            EngineLoop.Frame();
        }

        /// <summary>
        /// Has no body. Calling it still runs the static constructor first, as C# does on first use
        /// of a static member, so the world exists before any test touches it.
        /// </summary>
        public static void Ensure() { }

        private static EffectList.EffectData Effect(string name, bool networked)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (networked) go.AddComponent<ZNetView>();
            return new EffectList.EffectData { m_prefab = go };
        }

        /// <summary>
        /// Matches names exactly. Clones carry the "(Clone)" suffix, and inactive prefabs are never
        /// found, so only live copies are counted.
        /// </summary>
        public static int Count(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == name);

        // An inactive prefab with a model child ("Visual") sized by a level table.
        private static GameObject Creature(string name, string token, float model, params float[] table)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<Character>().m_name = token;
            go.AddComponent<Tameable>();
            go.AddComponent<BaseAI>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform);
            visual.transform.localScale = Vector3.one * model;
            visual.AddComponent<LevelEffects>().m_levelSetups = table.Select(s => new LevelEffects.LevelSetup { m_scale = s }).ToList();
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        private static GameObject EggItem(string name, string token, GameObject hatches)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            go.AddComponent<Collider>();
            go.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                { m_name = token, m_description = "$item_chicken_egg_description", m_maxStackSize = 20, m_maxQuality = 3 };
            EggGrow grow = go.AddComponent<EggGrow>();
            grow.m_grownPrefab = hatches;
            grow.m_tamed = true;
            ZNetScene.instance.m_prefabs.Add(go);
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        /// <summary>
        /// The level is set only above 1, so the default leaves the prefab's level as it is. Tamed
        /// defaults to true because luck rolls only for tamed parents.
        /// </summary>
        public static Character Spawn(GameObject prefab, Vector3 at, int level = 1, bool tamed = true)
        {
            var c = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            c.SetTamed(tamed);
            if (level > 1) c.SetLevel(level);
            return c;
        }

        // Makes the parent's pregnancy due and lets it give birth; returns what was born, or null.
        public static GameObject Birth(Character parent, bool due = true)
        {
            // Characters and ground items are snapshotted first, so the result is whatever
            // appeared during Procreate. If nothing appeared, FirstOrDefault gives null.
            var before = new HashSet<GameObject>(Live());
            // A not-due call stores the current game time instead of 1. RuleTests expects neither
            // a birth nor a roll from that.
            parent.m_nview.GetZDO().Set(ZDOVars.s_pregnant, due ? 1L : ZNet.instance.GetTime().Ticks);
            parent.GetComponent<Procreation>().Procreate();
            return Live().FirstOrDefault(go => !before.Contains(go));
        }

        private static IEnumerable<GameObject> Live() =>
            Character.GetAllCharacters().Select(c => c.gameObject)
                .Concat(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(i => i.gameObject));

        public static ItemDrop.ItemData EggData(int quality, int blessing, int stack = 1)
        {
            // Starts from a clone of the prefab's item data, so the prefab's own data is never
            // changed. It then sets the drop prefab, quality, stack and blessing.
            ItemDrop.ItemData item = Egg.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = Egg;
            item.m_quality = quality;
            item.m_stack = stack;
            Gameplay.Blessing.Mark(item, blessing);
            return item;
        }

        // What the plugin logs while the action runs.
        public static string Logged(Action action)
        {
            // The finally restores the old writer even when the action throws, so a failing
            // assertion inside does not leave later output captured.
            TextWriter was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }
    }

    // Each test starts from an empty scene and the settings as shipped, but every birth lucky.
    public abstract class HostTest
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one. Ensure
        /// comes first so the host exists before anything is cleared.
        /// </summary>
        protected HostTest()
        {
            Host.Ensure();
            // ToList takes a copy first, because Destroy acts at once and may change the
            // collection being walked.
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (!c.IsPlayer()) UnityEngine.Object.Destroy(c.gameObject);
            foreach (ItemDrop i in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(i.gameObject);
            Player.m_localPlayer.GetInventory().m_inventory.Clear();
            Player.m_localPlayer.m_currentStation = null;
            MessageHud.instance.m_messageCenterText.text = "";
            Localization.instance.SetLanguage("English");
            // One in 1 makes every roll succeed; the shipped value is 30, as the load test checks.
            // LuckCanRepeat is false here although it ships true, so a lucky level 1 birth gains
            // exactly one star.
            Cfg.ChanceOneIn.Value = 1;
            Cfg.ChancePerAnimal.Value = "";
            Cfg.LuckCanRepeat.Value = false;
            Cfg.MaxStars.Value = 2;
            Cfg.Announce.Value = true;
            Cfg.ShowBlessing.Value = true;
            Cfg.FixStarSizes.Value = true;
            Cfg.StarGrowth.Value = 1f;
            Cfg.StarGrowthPerAnimal.Value = "";
            Cfg.MinStarStep.Value = 0.1f;
            Cfg.YoungCatchUp.Value = 0.25f;
        }
    }
}
