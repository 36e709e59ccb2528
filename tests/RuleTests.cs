/*
 * Checks the plugin's rules directly: table parsing, chance lookup, star room, extra-star rolls,
 * growth lookup and announce text. It then checks them through the live host, where births, star
 * sizes and recipe checks run as the game calls them. Rolls come from queues, so results are
 * exact. Sized builds a fresh prefab on every call, so each size is measured from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using StarbornBreeding.Core;
using StarbornBreeding.Gameplay;
using UnityEngine;
using Xunit;

namespace StarbornBreeding.Tests
{
    // The rules the jobs rest on.
    public class RuleTests : HostTest
    {
        [Fact]
        public void Luck_ParseTable_KeepsWholeNumbersAndHandsBackTheRest()
        {
            var ignored = new List<string>();
            // Entries are trimmed and empty ones skipped. Hen:0 is kept as a real entry, while
            // malformed or non-integer entries go to ignored in input order.
            Dictionary<string, int> table = Luck.ParseTable(" Wolf:20 ,, Lox : 50, Hen:0, bad, :3, Boar:1.5 ", ignored);
            Assert.Equal(new Dictionary<string, int> { ["Wolf"] = 20, ["Lox"] = 50, ["Hen"] = 0 }, table);
            Assert.Equal(new[] { "bad", ":3", "Boar:1.5" }, ignored);
            Assert.Empty(Luck.ParseTable("", ignored));

            // StarSize's parser accepts decimals such as 1.5. It appends its rejects to the same
            // list, so Lox:x is the last entry.
            Assert.Equal(new Dictionary<string, float> { ["Hen"] = 2f, ["Boar"] = 1.5f }, StarSize.ParseTable("Hen:2, Boar:1.5, Lox:x", ignored));
            Assert.Equal("Lox:x", ignored.Last());
        }

        [Fact]
        public void Luck_OneInFor_TakesTheParentThenTheNewbornThenTheFallback()
        {
            // The parent's entry wins even at 0 (Wolf over Wolf_cub's 5). Hen has no entry, so the
            // egg's 7 applies. When neither name is listed, the fallback 30 is used.
            var table = new Dictionary<string, int> { ["Wolf"] = 0, ["Wolf_cub"] = 5, ["ChickenEgg"] = 7 };
            Assert.Equal(0, Luck.OneInFor(table, "Wolf", "Wolf_cub", 30));
            Assert.Equal(7, Luck.OneInFor(table, "Hen", "ChickenEgg", 30));
            Assert.Equal(30, Luck.OneInFor(table, "Boar", "Boar_piggy", 30));
        }

        /// <summary>
        /// Stars are level minus 1, so room is MaxStars minus that, never below zero. Level 3 with
        /// 2 max has 0, level 2 has 1, level 1 with 4 max has 4, and level 5 gets 0 rather than -2.
        /// </summary>
        [Theory]
        [InlineData(3, 2, 0)]
        [InlineData(2, 2, 1)]
        [InlineData(1, 4, 4)]
        [InlineData(5, 2, 0)]
        public void Luck_Room_LeavesStarsUpToMaxStars(int baseLevel, int maxStars, int room)
        {
            Assert.Equal(room, Luck.Room(baseLevel, maxStars));
        }

        /// <summary>
        /// Each row supplies exactly the rolls allowed, and Dequeue throws on an empty queue, so
        /// one roll too many fails the case. Without repeat a single success ends the rolling. With
        /// repeat the rolls stop at the first miss (0.5) or at the room: 3 with one roll left over.
        /// Room 0 or one in 0 gives nothing.
        /// </summary>
        [Theory]
        // Rolls as random gives them: 1 in 30 succeeds at or below 1/30.
        [InlineData(30, true, 2, new[] { 0.5f }, 0)]
        [InlineData(30, false, 2, new[] { 0.01f, 0.01f }, 1)]
        [InlineData(30, true, 2, new[] { 0.01f, 0.5f }, 1)]
        [InlineData(30, true, 4, new[] { 0.01f, 0.02f, 0.5f }, 2)]
        [InlineData(1, true, 3, new[] { 1f, 1f, 1f, 1f }, 3)]
        [InlineData(1, true, 0, new[] { 0f }, 0)]
        [InlineData(0, true, 2, new[] { 0f }, 0)]
        public void Luck_ExtraStars_RollsAgainOnlyWithRepeat_AndStopsAtTheCap(int oneIn, bool repeat, int room, float[] rolls, int extra)
        {
            var queue = new Queue<float>(rolls);
            Assert.Equal(extra, Luck.ExtraStars(oneIn, repeat, room, () => queue.Dequeue()));
        }

        [Fact]
        public void StarSize_GrowthFor_TakesTheEntryThenTheKindsThenTheFallback()
        {
            // Bjorn_cub has no entry of its own yet gets Bjorn's 2. Boar_piggy's own 3 is used.
            // Wolf_cub matches nothing and falls back to 1.
            var table = new Dictionary<string, float> { ["Bjorn"] = 2f, ["Boar_piggy"] = 3f };
            Assert.Equal(2f, StarSize.GrowthFor(table, "Bjorn_cub", 1f));
            Assert.Equal(3f, StarSize.GrowthFor(table, "Boar_piggy", 1f));
            Assert.Equal(1f, StarSize.GrowthFor(table, "Wolf_cub", 1f));
        }

        private static int _sized;

        // A starred creature's model as StarSizes.Apply leaves it: a fresh prefab each time, so the
        // cached base scale is its own.
        private static float Sized(float model, float[] table, int level, bool rootIsModel = false, bool young = false)
        {
            // Every call gets a new name. The Young_ prefix together with a Growup component marks
            // the young case.
            string name = (young ? "Young_" : "Adult") + _sized++;
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>();
            prefab.AddComponent<Tameable>();
            Transform target = prefab.transform;
            if (!rootIsModel)
            {
                target = new GameObject("Visual").transform;
                target.SetParent(prefab.transform);
            }
            target.localScale = Vector3.one * model;
            target.gameObject.AddComponent<LevelEffects>().m_levelSetups = table.Select(s => new LevelEffects.LevelSetup { m_scale = s }).ToList();
            if (young) prefab.AddComponent<Growup>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            Character c = Host.Spawn(prefab, Vector3.zero, level);
            return (rootIsModel ? c.transform : c.transform.Find("Visual")).localScale.x;
        }

        [Fact]
        public void StarSizes_ComeOutOfApplyAsTheGameAndTheSettingsAsk()
        {
            // With a hen model of 2 and steps of 1.1 and 1.2, levels 1 to 3 give 2, 2.2 and 2.4.
            // Level 4 runs past the table at the last step of 0.1, giving 2.6.
            float[] hen = { 1.1f, 1.2f };
            Assert.Equal(new[] { 2f, 2.2f, 2.4f }, new[] { 1, 2, 3 }.Select(l => Sized(2f, hen, l)).ToArray(), new Near());
            Assert.Equal(2.6f, Sized(2f, hen, 4), 3);
            // A model of 1 at level 4 gives 1.3. A flat table of 1 and 1 still gives 1.3, because
            // MinStarStep lifts each step to 0.1.
            Assert.Equal(1.3f, Sized(1f, hen, 4), 3);
            Assert.Equal(1.3f, Sized(1f, new[] { 1f, 1f }, 4), 3);
            // With the root as the model, steps of 0.3 then 0.2 give 1.3 at level 2 and 1.7 at
            // level 4.
            Assert.Equal(1.3f, Sized(1f, new[] { 1.3f, 1.5f }, 2, rootIsModel: true), 3);
            Assert.Equal(1.7f, Sized(1f, new[] { 1.3f, 1.5f }, 4, rootIsModel: true), 3);
            // A 2-star young is 0.75 of a plain adult: its model 1.5 times its own.
            Assert.Equal(1.5f, Sized(1f, new float[0], 3, young: true), 3);

            // StarGrowth 2 doubles each step: 2 × 1.2 = 2.4 and 2 × 1.4 = 2.8.
            Cfg.StarGrowth.Value = 2f;
            Assert.Equal(new[] { 2.4f, 2.8f }, new[] { 2, 3 }.Select(l => Sized(2f, hen, l)).ToArray(), new Near());
            Cfg.StarGrowth.Value = 1f;
            // MinStarStep 0 leaves the hen at 2.6, since its steps are already 0.1.
            Cfg.MinStarStep.Value = 0f;
            Assert.Equal(2.6f, Sized(2f, hen, 4), 3);
            // With FixStarSizes off, the model ends at the table's 1.1 rather than 2 × 1.1.
            Cfg.FixStarSizes.Value = false;
            Assert.Equal(1.1f, Sized(2f, hen, 2), 3);
        }

        /// <summary>
        /// GetHashCode returns 0 for every value, so hashing never separates near values, and
        /// Equals decides within 0.001.
        /// </summary>
        private sealed class Near : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.001f;
            public int GetHashCode(float f) => 0;
        }

        /// <summary>
        /// The rows cover: an untamed mother, where nothing happens; one in 0 turning luck off; a
        /// level 3 mother with MaxStars 2 having no room and no roll; and Wolf:0 on the parent
        /// turning it off. Wolf_cub:1 enables luck even though ChanceOneIn is 0. With repeat on and
        /// one in 1, every star of room is filled: a level 1 mother gives level 3 and blessing 2,
        /// and a level 2 mother under MaxStars 4 gives level 5 and blessing 3.
        /// </summary>
        [Theory]
        // tamed, ChanceOneIn, table, repeat, MaxStars, mother's level -> young's level, blessing, rolled
        [InlineData(false, 1, "", false, 2, 1, 1, 0, false)]
        [InlineData(true, 0, "", false, 2, 1, 1, 0, false)]
        [InlineData(true, 1, "", false, 2, 3, 3, 0, false)]
        [InlineData(true, 1, "Wolf:0", false, 2, 1, 1, 0, false)]
        [InlineData(true, 0, "Wolf_cub:1", false, 2, 1, 2, 1, true)]
        [InlineData(true, 1, "", true, 2, 1, 3, 2, true)]
        [InlineData(true, 1, "", true, 4, 2, 5, 3, true)]
        public void BirthLuck_RollsOnlyForTamedDueBirthsWithChanceAndRoom(bool tamed, int oneIn, string table, bool repeat,
            int maxStars, int motherLevel, int level, int blessing, bool rolled)
        {
            (Cfg.ChanceOneIn.Value, Cfg.ChancePerAnimal.Value, Cfg.LuckCanRepeat.Value, Cfg.MaxStars.Value) = (oneIn, table, repeat, maxStars);
            // Rolls is read before and after, so only this birth's rolls are compared.
            int rolls = BirthLuck.Rolls;
            Character young = Host.Birth(Host.Spawn(Host.Wolf, new Vector3(3, 0, 0), motherLevel, tamed)).GetComponent<Character>();

            Assert.Equal((level, blessing), (young.GetLevel(), Blessing.Of(young)));
            Assert.Equal(rolled ? 1 : 0, BirthLuck.Rolls - rolls);
            Assert.Equal(blessing > 0, MessageHud.instance.m_messageCenterText.text != "");
        }

        [Fact]
        public void BirthLuck_NoDueBirth_RollsNothing()
        {
            int rolls = BirthLuck.Rolls;
            // A pregnancy set to the current time is not due, so Birth returns null and the roll
            // counter does not move.
            Assert.Null(Host.Birth(Host.Spawn(Host.Wolf, new Vector3(3, 0, 0)), due: false));
            Assert.Equal(rolls, BirthLuck.Rolls);
        }

        /// <summary>
        /// The text depends on three things. Gained stars choose the title (1 gives "smile", 2
        /// gives "smile twice"). Shown stars choose the wording ("one star", "two stars", then
        /// digits such as "3 stars"). An egg says "laid" instead of "born".
        /// </summary>
        [Theory]
        [InlineData(1, 1, false, "The Norns smile on your herd\n<size=80%>Wolf – born with one star</size>")]
        [InlineData(2, 2, false, "The Norns smile twice on your herd\n<size=80%>Wolf – born with two stars</size>")]
        [InlineData(3, 1, true, "The Norns smile on your herd\n<size=80%>Wolf – laid with 3 stars</size>")]
        public void Announce_Message_FollowsGainedStarsShownStarsAndEggs(int stars, int gained, bool egg, string message)
        {
            // Registers the English word for the token, so the message shows Wolf.
            Localization.instance.AddWord("English", "enemy_wolf", "Wolf");
            Assert.Equal(message, Announce.Message("$enemy_wolf", stars, gained, egg));
        }

        [Fact]
        public void Announce_Off_ShowsNothing()
        {
            Cfg.Announce.Value = false;
            Announce.Send(Vector3.zero, "$enemy_wolf", 1, 1);
            Assert.Equal("", MessageHud.instance.m_messageCenterText.text);
        }

        // Eggs held at qualities 1 and 2, which the game alone counts as one.
        private static bool Affords(Recipe recipe)
        {
            // Clearing first means each recipe check sees only these two eggs, one plain and one
            // blessed.
            Inventory inv = Player.m_localPlayer.GetInventory();
            inv.m_inventory.Clear();
            inv.AddItem(Host.EggData(1, 0));
            inv.AddItem(Host.EggData(2, 1));
            return Player.m_localPlayer.HaveRequirementItems(recipe, false, 1, 1);
        }

        private static Piece.Requirement Needs(GameObject item, int amount, bool upgrader = false) =>
            new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_upgraderResource = upgrader };

        [Fact]
        public void EggRecipes_OneOfThem_TheEggsAloneSuffice()
        {
            var wood = new GameObject("Wood");
            wood.SetActive(false);
            wood.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_wood";
            // Only one ingredient is needed, so the missing wood does not matter and the two eggs
            // across qualities suffice.
            Assert.True(Affords(new Recipe { m_requireOnlyOneIngredient = true, m_resources = new[] { Needs(wood, 1), Needs(Host.Egg, 2) } }));
        }

        [Fact]
        public void EggRecipes_AtAnUpgrader_OnlyUpgradeRequirementsCount()
        {
            // At an upgrader only the 2-egg upgrade requirement counts, and two eggs are held. At
            // any other station the 5-egg requirement counts too, and two eggs fall short.
            Player.m_localPlayer.m_currentStation = new GameObject("station").AddComponent<CraftingStation>();
            Player.m_localPlayer.m_currentStation.m_upgrader = true;
            Assert.True(Affords(new Recipe { m_resources = new[] { Needs(Host.Egg, 5), Needs(Host.Egg, 2, upgrader: true) } }));

            Player.m_localPlayer.m_currentStation.m_upgrader = false;
            Assert.False(Affords(new Recipe { m_resources = new[] { Needs(Host.Egg, 5), Needs(Host.Egg, 2, upgrader: true) } }));
        }
    }
}
