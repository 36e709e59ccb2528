/*
 * Exercises the plugin end to end in the shared host. Each fact drives the game's own entry points
 * (births, growing up, hatching, hover texts, inventories, recipes, settings) and checks what the
 * plugin leaves behind. HostTest resets the scene and settings before each fact, so a fact depends
 * only on the host built once and on what it spawns itself.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using StarbornBreeding.Dev;
using StarbornBreeding.Gameplay;
using UnityEngine;
using Xunit;

namespace StarbornBreeding.Tests
{
    // One test for each job the plugin does, through the plugin as the host joins it.
    public class JobTests : HostTest
    {
        /// <summary>
        /// Counts game methods that carry at least one Harmony patch owned by this plugin's id;
        /// patches from other owners are left out.
        /// </summary>
        private static int Patched() =>
            Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(StarbornBreedingPlugin.PluginGuid));

        [Fact]
        public void Load_BindsSettingsRegistersTextsAndPatches_DestroyUnpatches()
        {
            // Here Destroy runs the plugin's OnDestroy at once, and the assert expects that to
            // remove every patch the plugin owns.
            UnityEngine.Object.Destroy(StarbornBreedingPlugin.Instance);
            Assert.Equal(0, Patched());

            string cfg = Path.Combine(Host.Dir, "config", StarbornBreedingPlugin.PluginGuid + ".cfg");
            // Deleting the config file makes the new instance write its defaults, which the next
            // lines check: one in 30, no table, repeat on and two stars.
            File.Delete(cfg);
            new GameObject("plugin").AddComponent<StarbornBreedingPlugin>();

            Assert.Equal((30, "", true, 2), (Cfg.ChanceOneIn.Value, Cfg.ChancePerAnimal.Value, Cfg.LuckCanRepeat.Value, Cfg.MaxStars.Value));
            Assert.Equal((true, 1f, "", 0.1f, 0.25f), (Cfg.FixStarSizes.Value, Cfg.StarGrowth.Value, Cfg.StarGrowthPerAnimal.Value, Cfg.MinStarStep.Value, Cfg.YoungCatchUp.Value));
            Assert.True(Cfg.Announce.Value && Cfg.ShowBlessing.Value);
            // Counts the "key = value" lines of the written config. The 11 matches the eleven
            // settings asserted above.
            Assert.Equal(11, File.ReadAllLines(cfg).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Equal("The Norns smile on your herd", Lang.T("sb_msg_title"));
            Localization.instance.SetLanguage("German");
            Assert.Equal("Die Nornen sind deiner Herde hold", Lang.T("sb_msg_title"));
            // Every patch, CluckFighters' Turn included.
            Assert.Equal(19, Patched());
        }

        [Fact]
        public void LuckyBirth_LiftsTheCubAndMarksIt()
        {
            // With HostTest's one in 1 and repeat off, the level 1 cub gains exactly one star.
            // That means level 2 in both the Character and its ZDO, blessing 1, and a mother left
            // at level 1.
            Character mother = Host.Spawn(Host.Wolf, new Vector3(3, 0, 0));
            Character cub = Host.Birth(mother).GetComponent<Character>();

            Assert.Equal(2, cub.GetLevel());
            Assert.Equal(2, cub.m_nview.GetZDO().GetInt(ZDOVars.s_level));
            Assert.Equal(1, Blessing.Of(cub));
            Assert.Equal(1, mother.GetLevel());
        }

        [Fact]
        public void LuckyEgg_LiftsTheQualityAndKeepsTheBlessing()
        {
            // An egg's extra star shows as item quality, so one lucky roll gives quality 2 and
            // blessing 1.
            ItemDrop egg = Host.Birth(Host.Spawn(Host.Hen, new Vector3(3, 0, 0))).GetComponent<ItemDrop>();

            Assert.Equal(2, egg.m_itemData.m_quality);
            Assert.Equal(1, Blessing.Of(egg.m_itemData));
        }

        [Fact]
        public void Announce_ShowsWithinRangeOnly_InTheChosenLanguage()
        {
            // The local player stands at the origin, so a birth 30 away is within announce range
            // and one 90 away is not. Counts are taken first because effect clones from earlier
            // tests are not cleared.
            int glow = Host.Count("vfx_levelup(Clone)"), chime = Host.Count("sfx_levelup(Clone)");
            Host.Birth(Host.Spawn(Host.Wolf, new Vector3(30, 0, 0)));
            Assert.StartsWith("The Norns smile on your herd\n", MessageHud.instance.m_messageCenterText.text);
            // The level-up effects, without the networked one.
            Assert.Equal((glow + 1, chime), (Host.Count("vfx_levelup(Clone)"), Host.Count("sfx_levelup(Clone)")));

            MessageHud.instance.m_messageCenterText.text = "";
            Host.Birth(Host.Spawn(Host.Wolf, new Vector3(90, 0, 0)));
            Assert.Equal("", MessageHud.instance.m_messageCenterText.text);

            Localization.instance.SetLanguage("German");
            Host.Birth(Host.Spawn(Host.Wolf, new Vector3(0, 0, 5)));
            Assert.StartsWith("Die Nornen sind deiner Herde hold\n", MessageHud.instance.m_messageCenterText.text);
        }

        [Fact]
        public void Blessing_IsCarriedThroughGrowingUpHatchingAndTheHensTurn()
        {
            Character cub = Host.Birth(Host.Spawn(Host.Wolf, new Vector3(3, 0, 0))).GetComponent<Character>();
            EngineLoop.Frame();
            // A negative grow time makes the next GrowUpdate grow the cub at once. The grown wolf
            // is the newest character, hence Last.
            cub.GetComponent<Growup>().m_growTime = -1;
            cub.GetComponent<Growup>().GrowUpdate();
            Character wolf = Character.GetAllCharacters().Last();
            Assert.Equal(("Wolf", 2, 1), (Utils.GetPrefabName(wolf.gameObject), wolf.GetLevel(), Blessing.Of(wolf)));

            EggGrow egg = Host.Birth(Host.Spawn(Host.Hen, new Vector3(-3, 0, 0))).GetComponent<EggGrow>();
            // Zero does the same for the egg: GrowUpdate hatches it straight into a chick.
            egg.m_growTime = 0;
            egg.GrowUpdate();
            Character chick = Character.GetAllCharacters().Last();
            Assert.Equal(("Chicken", 2, 1), (Utils.GetPrefabName(chick.gameObject), chick.GetLevel(), Blessing.Of(chick)));

            Character hen = Host.Spawn(Host.Hen, new Vector3(0, 0, 3), 2);
            Blessing.Mark(hen, 1);
            // Turn belongs to CluckFighters and is patched by this plugin, so the fighter must
            // keep the hen's level 2 and blessing 1.
            hen.GetComponent<CluckFighters.Gameplay.HenBrood>().Turn();
            Character fighter = Character.GetAllCharacters().Last();
            Assert.Equal(("HenFighter", 2, 1), (Utils.GetPrefabName(fighter.gameObject), fighter.GetLevel(), Blessing.Of(fighter)));
        }

        [Fact]
        public void Blessing_IsShownInHoverAndTooltip_UnlessTurnedOff()
        {
            Character cub = Host.Birth(Host.Spawn(Host.Wolf, new Vector3(3, 0, 0))).GetComponent<Character>();
            ItemDrop egg = Host.Birth(Host.Spawn(Host.Hen, new Vector3(-3, 0, 0))).GetComponent<ItemDrop>();
            string line = Blessing.Line(1);

            // The cub's hover text gets the blessing line between its name and its status.
            Assert.Equal("$enemy_wolfcub\n" + line + "\n(Hungry)", cub.GetComponent<Tameable>().GetHoverText());
            Assert.Contains(line, egg.GetComponent<EggGrow>().GetHoverText());
            Assert.StartsWith(line + "\n", ItemDrop.ItemData.GetTooltip(egg.m_itemData, 2, false, 0f));

            // Switching ShowBlessing off takes the line out of both texts at once, with no
            // respawn.
            Cfg.ShowBlessing.Value = false;
            Assert.DoesNotContain(line, cub.GetComponent<Tameable>().GetHoverText());
            Assert.DoesNotContain(line, ItemDrop.ItemData.GetTooltip(egg.m_itemData, 2, false, 0f));
        }

        [Fact]
        public void EggStacks_KeepBlessingsApart_InInventoryAndOnTheGround()
        {
            // The two plain quality 2 eggs merge into a stack of 2. The blessed egg keeps a slot
            // of its own even though its quality matches.
            var inv = new Inventory("test", null, 4, 2);
            inv.AddItem(Host.EggData(2, 0));
            inv.AddItem(Host.EggData(2, 1));
            inv.AddItem(Host.EggData(2, 0));
            Assert.Equal(new[] { (2, 0), (1, 1) }, inv.GetAllItems().Select(i => (i.m_stack, Blessing.Of(i))));
            Assert.False(Host.EggData(2, 1).IsSameType(Host.EggData(2, 0)));
            Assert.True(Host.EggData(2, 1).IsSameType(Host.EggData(2, 1)));

            // A blessed drop and a plain drop one unit apart must both still exist after a frame,
            // which shows they were not merged.
            ItemDrop lucky = UnityEngine.Object.Instantiate(Host.Egg, new Vector3(0, 0, 10), Quaternion.identity).GetComponent<ItemDrop>();
            Blessing.Mark(lucky.m_itemData, 1);
            UnityEngine.Object.Instantiate(Host.Egg, new Vector3(1, 0, 10), Quaternion.identity);
            EngineLoop.Frame();
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
        }

        [Fact]
        public void EggRecipes_CountEveryQuality_AndSpendOrdinaryEggsFirst()
        {
            var recipe = new Recipe { m_resources = new[] { new Piece.Requirement { m_resItem = Host.Egg.GetComponent<ItemDrop>(), m_amount = 3 } } };
            Inventory inv = Player.m_localPlayer.GetInventory();
            inv.AddItem(Host.EggData(2, 1));
            inv.AddItem(Host.EggData(2, 0));
            inv.AddItem(Host.EggData(1, 0));
            // The game alone sees two eggs of one quality.
            Assert.True(Player.m_localPlayer.HaveRequirementItems(recipe, false, 1, 1));

            recipe.m_resources[0].m_amount = 1;
            // Two single-egg spends take both plain eggs, quality 2 and quality 1, and leave only
            // the blessed quality 2 egg.
            Player.m_localPlayer.ConsumeResources(recipe.m_resources, 1, -1, 1);
            Player.m_localPlayer.ConsumeResources(recipe.m_resources, 1, -1, 1);
            Assert.Equal(new[] { (2, 1) }, inv.GetAllItems().Select(i => (i.m_quality, Blessing.Of(i))));
        }

        [Fact]
        public void StarSizes_SizeTheModel_AndFollowAChangedSetting()
        {
            Character hen = Host.Spawn(Host.Hen, Vector3.zero, 2);
            Transform model = hen.transform.Find("Visual");
            // A level 2 hen's model is 2 × 1.1 = 2.2. With StarGrowth 2 the step per star doubles,
            // giving 2 × (1 + 0.2) = 2.4, and the live model follows without a respawn.
            Assert.Equal(2.2f, model.localScale.x, 3);

            Cfg.StarGrowth.Value = 2f;
            Assert.Equal(2.4f, model.localScale.x, 3);
        }

        [Fact]
        public void SettingTables_WarnOncePerTextAndLeaveBadEntriesOut()
        {
            Cfg.ChancePerAnimal.Value = "Wolf:20, Lox, :5, Hen:x";
            // Only Wolf:20 parses. The warning lists the rest in input order, and reading the same
            // text a second time logs nothing.
            string log = Host.Logged(() => Assert.Equal(new[] { "Wolf" }, Cfg.Table.Keys));
            Assert.Contains("ChancePerAnimal: ignored Lox, :5, Hen:x (expected Prefab:N)", log);
            Assert.Equal("", Host.Logged(() => _ = Cfg.Table));

            Cfg.StarGrowthPerAnimal.Value = "Hen:2, Boar";
            // Hen:2 still applies, while Boar, which has no number, is only warned about.
            log = Host.Logged(() => Assert.Equal(2f, Cfg.GrowthFor("Hen")));
            Assert.Contains("StarGrowthPerAnimal: ignored Boar (expected Prefab:N)", log);
        }

        [Fact]
        public void SelfTest_WithoutSavedir_DoesNotStart()
        {
            var host = new GameObject("host");
            // The variable asks for a self test, but without -savedir TryStart only logs and adds
            // no component. The finally clears the variable so later tests do not see it.
            Environment.SetEnvironmentVariable("STARBORNBREEDING_SELFTEST", Path.Combine(Host.Dir, "selftest"));
            try
            {
                string log = Host.Logged(() => SelfTest.TryStart(host));
                Assert.Contains("Self test needs -savedir", log);
                Assert.Null(host.GetComponent<SelfTest>());
            }
            finally { Environment.SetEnvironmentVariable("STARBORNBREEDING_SELFTEST", null); }
        }
    }
}
