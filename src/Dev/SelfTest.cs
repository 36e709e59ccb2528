/*
 * Runs an optional in-game check of the breeding, egg and star-size features and writes a
 * pass/fail report with screenshots. TryStart adds the component only when the test variable is
 * set and a -savedir scratch folder is given. Start hooks the error log and launches Run, which
 * waits for the title screen, can enter a throwaway world, and then runs either Births or Research
 * before writing a RESULT line and quitting. Births chains most of the other coroutines in turn:
 * Birth, GrowUp and Hatch produce creatures, Rate measures luck, Compat covers drops, recipes and
 * other mods, and StarSizesScene covers sizes. Each coroutine started through the overridden
 * StartCoroutine is wrapped in Safe, and all results go into the shared _report list, which is
 * flushed to report.txt after every Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using StarbornBreeding.Gameplay;
using UnityEngine;

namespace StarbornBreeding.Dev
{
    /// <summary>
    /// Optional in-game test run, switched on by <c>STARBORNBREEDING_SELFTEST</c> (the value
    /// is the folder the report and the screenshots go into). It logs in with a throwaway
    /// character, puts a player in a flat meadow, breeds with the game's own rules and
    /// writes what can be checked without a human eye. Needs <c>-savedir</c> so that no
    /// real character or saved world is touched. <c>STARBORNBREEDING_SELFTEST_WORLD</c> and
    /// <c>_RESEARCH</c> turn the rest on.
    /// </summary>
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// The lines of report.txt. Check, Note, OnLog, Research and Sizes append to it, and Flush
        /// rewrites the whole file from it, so the report written so far survives if the game stops
        /// mid-run.
        /// </summary>
        private readonly List<string> _report = new List<string>();
        /// <summary>
        /// The player's own breeding settings, read at the start of Births and written back with
        /// Set before the pictures, so the test cases in between do not outlive the run.
        /// </summary>
        private int _oneIn, _max;
        private bool _repeat;
        private string _table;
        /// <summary>
        /// The report folder taken from the test variable. TryStart assigns it right after
        /// AddComponent, which is before Unity calls Start, so Start can already create the folder.
        /// </summary>
        private string _out;
        /// <summary>
        /// Counted by Check, and by Safe when a step throws, then written out as the final RESULT
        /// line.
        /// </summary>
        private int _pass, _fail;
        /// <summary>
        /// Writes all four breeding settings together, so each test case states its full
        /// combination and inherits nothing from the case before it.
        /// </summary>
        private void Set(int oneIn, bool repeat, string table, int max)
        {
            Cfg.ChanceOneIn.Value = oneIn;
            Cfg.LuckCanRepeat.Value = repeat;
            Cfg.ChancePerAnimal.Value = table;
            Cfg.MaxStars.Value = max;
        }

        /// <summary>
        /// The outcome of one birth: either a live young creature or an egg item, with the mother
        /// kept so it can be removed or shown later.
        /// </summary>
        private struct Born
        {
            public Character Parent, Young;
            public ItemDrop Egg;
            /// <summary>
            /// For a creature the level is read, and for an egg its item quality. A lucky egg from
            /// a 0-star hen has quality 2, so it reads the same as a lucky 1-star cub at level 2.
            /// With neither found, it reads 0 and Name reads "nothing", which makes the checks
            /// fail.
            /// </summary>
            public int Level => Young != null ? Young.GetLevel() : Egg != null ? Egg.m_itemData.m_quality : 0;
            public int Mark => Young != null ? Blessing.Of(Young) : Egg != null ? Blessing.Of(Egg.m_itemData) : 0;
            public string Name => Young != null ? Utils.GetPrefabName(Young.gameObject) : Egg != null ? Utils.GetPrefabName(Egg.gameObject) : "nothing";
        }

        /// <summary>Makes a tame mother pregnant, lets it give birth and reports what came of it.</summary>
        private Born Birth(string parent, int level, Vector3 at)
        {
            // Snapshots of every character and item drop taken before the mother is spawned.
            // Afterwards, anything not in these sets counts as new.
            var chars = new HashSet<Character>(Character.GetAllCharacters());
            var items = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            // The mother is spawned tame, at the given level and facing yaw 180. If the prefab is
            // missing, SpawnTame returns null and the birth ends with an empty result.
            var born = new Born { Parent = SpawnTame(parent, at, level, 180) };
            if (born.Parent == null) return born;
            // The mother stands at the same spot as her young, so she is added to the snapshot to
            // keep the search for the newborn from picking her.
            chars.Add(born.Parent);
            Procreation proc = born.Parent.GetComponent<Procreation>();
            // The pregnancy is written straight into the mother's ZDO as a long of 1, so Procreate
            // finds her pregnant without any partner or love points.
            born.Parent.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);
            // Cleared first so that any message read after this birth comes from this birth only.
            // The capped case relies on it staying null when no blessing is given.
            Announce.LastShown = null;
            proc.Procreate();
            // The young is the first character that is new since the snapshot and stands within 8
            // m of the birth spot.
            born.Young = Character.GetAllCharacters().FirstOrDefault(x => x != null && !chars.Contains(x) && Vector3.Distance(x.transform.position, at) < 8);
            // Animals that lay eggs produce no creature, so the nearest new item within 8 m that
            // carries EggGrow is taken instead. Eggs that were already lying there are excluded by
            // the item snapshot.
            if (born.Young == null)
                born.Egg = Newest<ItemDrop>(at, 8, x => x.GetComponent<EggGrow>() != null, items);
            // The level is the creature's level or the egg's quality, and the blessing is the
            // count read by Blessing.Of.
            Note($"birth {parent} level {level}: {born.Name} level {born.Level} blessing {born.Mark}");
            return born;
        }

        /// <summary>Lets a young creature grow up at once and returns the adult it turned into.</summary>
        private Character GrowUp(Character young)
        {
            if (young == null) return null;
            // GrowUp turns a young creature into its adult by forcing the game's own grow step,
            // then finds the adult by looking for a new character near the young.
            Growup grow = young.GetComponent<Growup>();
            // m_baseAI is only present once Growup has started on the young. Without it the forced
            // update cannot run, so null is returned and the callers' checks fail with a note.
            if (grow == null || grow.m_baseAI == null)
            {
                Note("grow: " + young.name + " has no started Growup");
                return null;
            }
            // Snapshot of the characters present before the growth, so the adult can be told apart
            // from creatures that were already there.
            var chars = new HashSet<Character>(Character.GetAllCharacters());
            // A negative grow time lets the single GrowUpdate call below find the young due at
            // once, however short its time since spawn.
            grow.m_growTime = -1;
            grow.GrowUpdate();
            // The adult is looked for within 3 m of the young's position, since the grow step puts
            // it where the young stood.
            return Character.GetAllCharacters().FirstOrDefault(x => x != null && !chars.Contains(x) && Vector3.Distance(x.transform.position, young.transform.position) < 3);
        }

        /// <summary>Hatches an egg without fire or roof and hands over what came out of it.</summary>
        private IEnumerator Hatch(ItemDrop egg, Action<Character> done)
        {
            // Hatch makes an egg hatch at once: it lifts the fire and roof needs, zeroes the grow
            // time, and then drives GrowUpdate until the egg's network view is gone. The creature
            // is passed to done, because a coroutine cannot return a value.
            EggGrow grow = egg.GetComponent<EggGrow>();
            Vector3 at = egg.transform.position;
            // Characters present before hatching, used at the end to find the hatchling.
            var chars = new HashSet<Character>(Character.GetAllCharacters());
            grow.m_requireNearbyFire = false;
            grow.m_requireUnderRoof = false;
            // Zero grow time means the egg only has to pass the game's other conditions, which the
            // two lines above have switched off.
            grow.m_growTime = 0;
            while (grow != null && grow.m_nview == null) yield return null;
            // The egg was destroyed while this coroutine waited for its network view, so no
            // hatchling can be found.
            if (grow == null)
            {
                done(null);
                yield break;
            }
            grow.GrowUpdate();
            // Real time is used so that the 4-second limit does not depend on the game clock or
            // its time scale.
            float until = Time.realtimeSinceStartup + 4;
            // The loop ends early as soon as the egg's view is invalid, which happens when the egg
            // has turned into its creature.
            while (Time.realtimeSinceStartup < until && grow != null && grow.m_nview != null && grow.m_nview.IsValid())
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (grow != null && grow.m_nview != null && grow.m_nview.IsValid()) grow.GrowUpdate();
            }
            // One more frame lets the new creature register in the character list before it is
            // searched for.
            yield return null;
            // The hatchling is the new character within 3 m of where the egg lay. If none is
            // found, done gets null.
            done(Character.GetAllCharacters().FirstOrDefault(x => x != null && !chars.Contains(x) && Vector3.Distance(x.transform.position, at) < 3));
        }

        /// <summary>
        /// Saves a clone of the item in a 4x2 inventory, serializes it into a ZPackage, and loads
        /// the bytes into a fresh inventory. It is true only if the first item read back has the
        /// same quality and blessing. An empty result after loading counts as a failure.
        /// </summary>
        private static bool InventoryRoundTrip(ItemDrop.ItemData item)
        {
            // The clone keeps the item under test out of this inventory, so the caller's egg is
            // not changed.
            var inv = new Inventory("test", null, 4, 2);
            inv.AddItem(item.Clone());
            var pkg = new ZPackage();
            inv.Save(pkg);
            var loaded = new Inventory("test", null, 4, 2);
            loaded.Load(new ZPackage(pkg.GetArray()));
            ItemDrop.ItemData back = loaded.GetAllItems().FirstOrDefault();
            return back != null && back.m_quality == item.m_quality && Blessing.Of(back) == Blessing.Of(item);
        }

        /// <summary>
        /// Checks that blessed and plain eggs keep separate stacks. A plain copy has the blessing
        /// key removed, and both copies are set to a stack of one before plain, lucky and plain are
        /// added.
        /// </summary>
        private bool Stacks(ItemDrop.ItemData blessed)
        {
            ItemDrop.ItemData plain = blessed.Clone();
            // Removing the key turns the clone into an ordinary egg of the same quality, so only
            // the blessing tells the two apart.
            plain.m_customData.Remove(Blessing.ItemKey);
            plain.m_stack = 1;
            ItemDrop.ItemData lucky = blessed.Clone();
            lucky.m_stack = 1;
            var inv = new Inventory("test", null, 4, 2);
            inv.AddItem(plain.Clone());
            inv.AddItem(lucky.Clone());
            // The second plain egg should merge into the first plain stack. If the blessing were
            // ignored, it could join the lucky one instead.
            inv.AddItem(plain.Clone());
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            // Expected: one blessed slot holding the lucky egg.
            int luckyStacks = all.Count(i => Blessing.Of(i) > 0);
            // Expected: plain eggs totalling 2, whether in one slot or several; the slot count is
            // checked separately.
            int plainCount = all.Where(i => Blessing.Of(i) == 0).Sum(i => i.m_stack);
            Note("egg stacks: " + string.Join(", ", all.Select(i => $"{i.m_stack}x q{i.m_quality} blessing {Blessing.Of(i)}")));
            // Passes with two slots, one of them blessed, two plain eggs, and IsSameType telling
            // lucky from plain while still matching plain with its own clone.
            return all.Count == 2 && luckyStacks == 1 && plainCount == 2 && !lucky.IsSameType(plain) && plain.IsSameType(plain.Clone());
        }

        /// <summary>
        /// The main run in the world: it sets up a clear paddock, then tests lucky births, growth,
        /// eggs, messages, the luck rate, drops, recipes and other mods, and ends with the pictures
        /// and the star-size scene.
        /// </summary>
        private IEnumerator Births()
        {
            Player p = Player.m_localPlayer;
            // With the DE flag set, the game language is switched so the localized texts can be
            // checked in German.
            if (Flag("DE")) Localization.instance.SetLanguage("German");
            // A fixed time of day and forced clear weather keep the screenshots comparable between
            // runs.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.38f; // mid-morning, as in the screenshots
            EnvMan.instance.SetForceEnvironment("Clear");
            // God mode keeps the player alive among the creatures spawned here, and turning
            // tutorials off keeps their pop-ups out of the HUD shots.
            p.SetGodMode(true);
            Raven.m_tutorialsEnabled = false;
            // Thinner clutter that is cleared at once, so grass does not hide the small creatures
            // and eggs in the pictures.
            ClutterSystem.instance.m_amountScale = 0.35f;
            ClutterSystem.instance.ClearAll();
            // Everything below is placed at offsets from this flat meadow spot.
            Vector3 paddock = FlatSpot(p.transform.position);
            Note("paddock at " + paddock);
            // The player is moved close to the paddock first, and the 3-second wait gives the area
            // time to load before it is cleared.
            Stand(p, paddock + new Vector3(0, 0, -7));
            yield return new WaitForSecondsRealtime(3);
            // Clears trees, rocks, pickables, loose items and wild creatures within 45 m of the
            // paddock.
            ClearArea(paddock, 45);
            yield return new WaitForSecondsRealtime(1);

            // The four settings read here are the player's own values. They are restored near the
            // end through Set.
            _oneIn = Cfg.ChanceOneIn.Value;
            _repeat = Cfg.LuckCanRepeat.Value;
            _table = Cfg.ChancePerAnimal.Value;
            _max = Cfg.MaxStars.Value;
            // Fails if the player's config is not at the defaults, but the run goes on, because
            // each case below sets its own values.
            Check(_oneIn == 30 && _repeat && _table == "" && _max == 2,
                $"defaults 1 in {_oneIn}, repeat {_repeat}, table '{_table}', max {_max} (must be 30, True, '', 2)");
            // Chance 1 with repeat off: the checks below expect every birth to be lucky by exactly
            // one star.
            Set(1, false, "", 2);
            // The player stands 4.5 m south of the first wolf so that the centre message and the
            // cub are both in the first screenshot.
            Stand(p, paddock + new Vector3(-4, 0, -4.5f));
            yield return new WaitForSecondsRealtime(1);

            // Level 1 is a 0-star mother. A lucky cub is expected at level 2, one star above her.
            Born wolf = Birth("Wolf", 1, paddock + new Vector3(-4, 0, 0));
            Check(wolf.Young != null && wolf.Name == "Wolf_cub", $"wolf birth gives {wolf.Name} (must be Wolf_cub)");
            Check(wolf.Level == 2, $"lucky cub level {wolf.Level} (must be 2: one star more than its 0-star mother)");
            // The level is also read from the cub's ZDO, so it is known to be stored on the
            // network object and not only on the component.
            Check(wolf.Young != null && wolf.Young.m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) == 2, "lucky cub level is in its ZDO");
            Check(wolf.Mark == 1, $"lucky cub blessing {wolf.Mark} (must be 1)");
            Check(wolf.Parent != null && wolf.Parent.GetLevel() == 1, $"mother level {wolf.Parent?.GetLevel()} (must stay 1)");
            // The message must contain the localized cub name, looked up with the same key the
            // game uses for wolf cubs.
            Check(Announce.LastShown != null && Announce.LastShown.Contains(Lang.L("$enemy_wolfcub")), "message names the cub: " + Plain(Announce.LastShown));
            // Tags are stripped from both the HUD text and the expected title before comparing,
            // since the HUD text carries markup.
            Check(MessageHud.instance != null && Plain(MessageHud.instance.m_messageCenterText.text).Contains(Lang.T("sb_msg_title")), "centre message shows: " + Plain(MessageHud.instance?.m_messageCenterText.text));
            // The lucky birth with the centre message on screen.
            yield return StartCoroutine(MainShot("s1_lucky_birth", Look(wolf.Young.transform.position + Vector3.up * 0.45f, 25, 3.4f, 1.2f), 50, hud: true));

            // Repeat on with chance 1: each extra roll also succeeds, so a 0-star mother's cub
            // climbs to MaxStars 2, giving level 3 and blessing 2.
            Set(1, true, "", 2);
            Born twice = Birth("Wolf", 1, paddock + new Vector3(-1.5f, 0, 0));
            Check(twice.Level == 3, $"twice lucky cub level {twice.Level} (must be 3: two stars from a 0-star mother)");
            Check(twice.Mark == 2, $"twice lucky blessing {twice.Mark} (must be 2)");
            Check(Plain(Announce.LastShown).Contains(Lang.T("sb_msg_title_twice")), "twice message: " + Plain(Announce.LastShown));
            // A level 3 mother already has 2 stars, which equals MaxStars, so the cub stays at
            // level 3 with no blessing and no message.
            Born capped = Birth("Wolf", 3, paddock + new Vector3(1.5f, 0, 0));
            Check(capped.Level == 3, $"cub of a 2-star mother level {capped.Level} (must be 3: already at MaxStars 2)");
            Check(capped.Mark == 0 && Announce.LastShown == null, $"no blessing {capped.Mark} and no message '{Plain(Announce.LastShown)}' at the cap (must be 0 and none)");
            // Repeat on: a 1-star mother still has room for its own star.
            Born room = Birth("Wolf", 2, paddock + new Vector3(3, 0, 0));
            // A level 2 mother has 1 star, so with MaxStars 2 there is room for only one more
            // star, even with repeat on: level 3, blessing 1.
            Check(room.Level == 3 && room.Mark == 1, $"1-star mother, repeat on: level {room.Level} blessing {room.Mark} (must be 3 and 1: only one star of room)");

            // A higher cap: three more levels for a 0-star wolf.
            Set(1, true, "", 4);
            // With MaxStars 4 and repeat on, a 0-star mother's cub gets four lucky stars, giving
            // level 5 and blessing 4.
            Born third = Birth("Wolf", 1, paddock + new Vector3(4.5f, 0, 0));
            Check(third.Level == 5 && third.Mark == 4, $"MaxStars 4: level {third.Level} blessing {third.Mark} (must be 5 and 4)");
            // This cub and mother are removed here so that they do not appear in the later
            // pictures or growth checks.
            Remove(third.Young);
            Remove(third.Parent);
            // ChanceOneIn 0 is vanilla Starborn: no blessing, no message, and no roll at all.
            Set(0, true, "", 2);
            // The roll counter is saved before the birth, so the check after it can prove that
            // chance 0 rolled nothing.
            int rolls = BirthLuck.Rolls;
            Born vanilla = Birth("Wolf", 2, paddock + new Vector3(6, 0, 0));
            // A level 2 mother with no luck gives a cub of level 2, the same level as its mother.
            Check(vanilla.Level == 2 && vanilla.Mark == 0, $"ChanceOneIn 0: cub level {vanilla.Level} blessing {vanilla.Mark} (must be 2 and 0, like vanilla)");
            Check(BirthLuck.Rolls == rolls, "ChanceOneIn 0 does not roll at all");
            Remove(vanilla.Young);
            Remove(vanilla.Parent);
            // The table wins for the animal it names.
            Set(1, false, "Wolf:0", 2);
            // The table entry Wolf:0 overrides the global chance of 1 for wolves, so the cub keeps
            // its 0-star mother's level 1.
            Born tableNo = Birth("Wolf", 1, paddock + new Vector3(6, 0, 2));
            Check(tableNo.Level == 1, $"table Wolf:0 with ChanceOneIn 1: cub level {tableNo.Level} (must be 1)");
            Remove(tableNo.Young);
            Remove(tableNo.Parent);
            // The reverse case: a global chance of 0 with a table entry of 1, keyed by the
            // newborn's prefab name rather than the mother's.
            Set(0, false, "Boar_piggy:1", 2);
            Born tableYes = Birth("Boar", 1, paddock + new Vector3(6, 0, 4));
            Check(tableYes.Name == "Boar_piggy" && tableYes.Level == 2, $"table Boar_piggy:1 with ChanceOneIn 0: {tableYes.Name} level {tableYes.Level} (must be Boar_piggy, 2: the newborn's name counts too)");
            Remove(tableYes.Young);
            Remove(tableYes.Parent);
            // Back to a certain single star for the loop over the other birthing animals.
            Set(1, false, "", 2);

            // Other animals that give birth to their young get the same lucky star.
            foreach (var (prefab, youngName) in new[] { ("Boar", "Boar_piggy"), ("Lox", "Lox_Calf"), ("Moose", "Moose_calf"), ("Wolfborn1", "Wolf_cub") })
            {
                // Animals that this game install does not have, such as the Wolfborn1 entry, are
                // noted and skipped rather than failed.
                if (ZNetScene.instance.GetPrefab(prefab) == null) { Note(prefab + " not in this pack, skipped"); continue; }
                // All of these are born at the same spot. Each cub and mother is removed after its
                // check, which keeps that spot free for the next animal.
                Born born = Birth(prefab, 1, paddock + new Vector3(-8, 0, 6));
                Check(born.Name == youngName && born.Level == 2 && born.Mark == 1,
                    $"{prefab}: {born.Name} level {born.Level} blessing {born.Mark} (must be {youngName}, 2, 1)");
                Remove(born.Young);
                Remove(born.Parent);
            }

            // The newborns then grow up with the stars they were born with.
            yield return null;
            // The cub from the first lucky birth is grown, to check that its prefab becomes Wolf
            // and that it keeps level 2 and blessing 1.
            Character luckyWolf = GrowUp(wolf.Young);
            Check(luckyWolf != null && Utils.GetPrefabName(luckyWolf.gameObject) == "Wolf", $"lucky cub grew into {(luckyWolf ? Utils.GetPrefabName(luckyWolf.gameObject) : "nothing")} (must be Wolf)");
            // The null-conditional and the null handling in Blessing.Of keep the message buildable
            // when the growth failed.
            Check(luckyWolf != null && luckyWolf.GetLevel() == 2 && Blessing.Of(luckyWolf) == 1, $"grown wolf level {luckyWolf?.GetLevel()} blessing {Blessing.Of(luckyWolf)} (must be 2 and 1)");
            Character twiceWolf = GrowUp(twice.Young);
            Check(twiceWolf != null && twiceWolf.GetLevel() == 3 && Blessing.Of(twiceWolf) == 2, $"twice lucky grown wolf level {twiceWolf?.GetLevel()} blessing {Blessing.Of(twiceWolf)} (must be 3 and 2)");
            // The capped cub had no blessing, so its adult must show 0. It also serves as the
            // plain wolf in the hover check below.
            Character plainWolf = GrowUp(capped.Young);
            Check(plainWolf != null && Blessing.Of(plainWolf) == 0, $"ordinary cub grown: blessing {Blessing.Of(plainWolf)} (must be 0)");

            // The blessing reads on the creature's hover.
            string hover = luckyWolf != null ? luckyWolf.GetComponent<Tameable>().GetHoverText() : "";
            // Both sides go through Plain, because the hover and the blessing line can both
            // contain markup.
            Check(Plain(hover).Contains(Plain(Blessing.Line(1))), "grown wolf hover: " + Plain(hover));
            string plainHover = plainWolf != null ? plainWolf.GetComponent<Tameable>().GetHoverText() : "";
            Check(!Plain(plainHover).Contains(Lang.T("sb_blessed_1")), "ordinary wolf hover has no blessing: " + Plain(plainHover));
            // The setting is switched off only for the hover check below and switched straight
            // back on, so later hovers and screenshots show the line.
            Cfg.ShowBlessing.Value = false;
            Check(luckyWolf != null && !Plain(luckyWolf.GetComponent<Tameable>().GetHoverText()).Contains(Plain(Blessing.Line(1))), "ShowBlessing off hides the line");
            Cfg.ShowBlessing.Value = true;

            // The hen: the lucky egg is a quality-2 ChickenEgg and stays blessed in its ZDO.
            Born hatch = Birth("Hen", 1, paddock + new Vector3(-6, 0, -3));
            // A hen lays an egg rather than a live chick, so Born.Egg must be set and Name must be
            // the egg prefab.
            Check(hatch.Egg != null && hatch.Name == "ChickenEgg", $"hen lays {hatch.Name} (must be ChickenEgg)");
            Check(hatch.Level == 2 && hatch.Mark == 1, $"lucky egg quality {hatch.Level} blessing {hatch.Mark} (must be 2 and 1)");
            yield return null; // let ItemDrop.Awake have read the ZDO back before it is inspected
            yield return null;
            // The rest of the hen checks need the egg itself, so they are skipped if no egg was
            // found. The checks above have already failed in that case.
            if (hatch.Egg != null)
            {
                // A clone is filled from the egg's ZDO, so the check sees what was saved to the
                // network rather than the item held in memory.
                ItemDrop.ItemData saved = hatch.Egg.m_itemData.Clone();
                ItemDrop.LoadFromZDO(saved, hatch.Egg.m_nview.GetZDO());
                Check(saved.m_quality == 2 && Blessing.Of(saved) == 1, $"egg saved in its ZDO: quality {saved.m_quality} blessing {Blessing.Of(saved)} (must be 2 and 1)");
                // InventoryRoundTrip and Stacks both work on clones, so the egg on the ground
                // stays unchanged for the hover and the hatch.
                Check(InventoryRoundTrip(hatch.Egg.m_itemData), "egg keeps quality and blessing through an inventory save and load");
                Check(Stacks(hatch.Egg.m_itemData), "blessed and ordinary eggs of the same quality keep separate stacks");
                string eggHover = hatch.Egg.GetComponent<EggGrow>().GetHoverText();
                Check(Plain(eggHover).Contains(Plain(Blessing.Line(1))), "egg hover: " + Plain(eggHover));
                // The tooltip is built for quality 2, the quality of a lucky egg.
                string eggTip = ItemDrop.ItemData.GetTooltip(hatch.Egg.m_itemData, 2, false, 0f);
                // The note keeps only the first 90 characters, and Min guards tooltips that are
                // shorter than that.
                Check(Plain(eggTip).Contains(Plain(Blessing.Line(1))), "egg tooltip: " + Plain(eggTip).Substring(0, Mathf.Min(90, Plain(eggTip).Length)));
                // The mother is removed before the close-up so that she cannot block the view of
                // the egg or take the hover.
                Remove(hatch.Parent);
                // The egg's hover, looked at from up close.
                Stand(p, hatch.Egg.transform.position + new Vector3(0.3f, 0, -1));
                // The camera aims at the centre of the egg's collider, or 8 cm above its origin
                // when it has no collider.
                Collider eggBody = hatch.Egg.GetComponentInChildren<Collider>();
                Vector3 aim = eggBody != null ? eggBody.bounds.center : hatch.Egg.transform.position + Vector3.up * 0.08f;
                yield return StartCoroutine(HudShot("s4_egg_hover", p, aim, 1.5f));
                // Records which object held the hover when the shot was taken, to explain a
                // screenshot that shows no hover box.
                Note("egg shot hover object: " + (p.GetHoverObject() != null ? p.GetHoverObject().name : "none"));
                Character chick = null;
                // The lambda receives Hatch's result, since a coroutine cannot return the hatched
                // creature directly.
                yield return StartCoroutine(Hatch(hatch.Egg, h => chick = h));
                Check(chick != null && Utils.GetPrefabName(chick.gameObject) == "Chicken" && chick.GetLevel() == 2 && Blessing.Of(chick) == 1,
                    $"egg hatched into {(chick ? Utils.GetPrefabName(chick.gameObject) : "nothing")} level {chick?.GetLevel()} blessing {Blessing.Of(chick)} (must be Chicken, 2, 1)");
                yield return null;
                // The chick must grow into a Hen that still has level 2 and blessing 1.
                Character chickenGrown = GrowUp(chick);
                Check(chickenGrown != null && Utils.GetPrefabName(chickenGrown.gameObject) == "Hen" && chickenGrown.GetLevel() == 2 && Blessing.Of(chickenGrown) == 1,
                    $"chick grew into {(chickenGrown ? Utils.GetPrefabName(chickenGrown.gameObject) : "nothing")} level {chickenGrown?.GetLevel()} blessing {Blessing.Of(chickenGrown)} (must be Hen, 2, 1)");
                Remove(chickenGrown);
            }

            // A 1-star asksvin's lucky egg and the hatchling keep the extra star.
            Remove(hatch.Parent);
            // A level 2 asksvin has 1 star, so its lucky egg must have quality 3 and blessing 1.
            Born asksvin = Birth("Asksvin", 2, paddock + new Vector3(-9, 0, -3));
            Check(asksvin.Name == "AsksvinEgg" && asksvin.Level == 3 && asksvin.Mark == 1, $"1-star asksvin lays {asksvin.Name} quality {asksvin.Level} blessing {asksvin.Mark} (must be AsksvinEgg, 3, 1)");
            yield return null;
            // The egg is hatched only if it was found. The hatchling must keep quality 3 as level
            // 3 along with the blessing.
            if (asksvin.Egg != null)
            {
                Character hatchling = null;
                yield return StartCoroutine(Hatch(asksvin.Egg, h => hatchling = h));
                Check(hatchling != null && hatchling.GetLevel() == 3 && Blessing.Of(hatchling) == 1,
                    $"asksvin hatchling level {hatchling?.GetLevel()} blessing {Blessing.Of(hatchling)} (must be 3 and 1)");
                Remove(hatchling);
            }
            Remove(asksvin.Parent);

            // The message shows only near the birthplace.
            Announce.LastShown = null;
            // Sent 90 m to the east of the player, this message must not appear, while the same
            // message sent 30 m away must. So the range cut-off lies somewhere between the two
            // distances.
            Announce.Send(p.transform.position + new Vector3(90, 0, 0), "$enemy_wolfcub", 1, 1);
            Check(Announce.LastShown == null, "a lucky birth 90 m away shows no message");
            Announce.Send(p.transform.position + new Vector3(30, 0, 0), "$enemy_wolfcub", 1, 1);
            Check(Announce.LastShown != null, "a lucky birth 30 m away shows the message");
            // With Announce off, no message is shown even at the player's own position. The
            // setting is restored right after.
            Cfg.Announce.Value = false;
            Announce.LastShown = null;
            Announce.Send(p.transform.position, "$enemy_wolfcub", 1, 1);
            Check(Announce.LastShown == null, "Announce off shows no message");
            Cfg.Announce.Value = true;

            // The rate test runs 10 m east and 6 m south of the paddock centre, away from the
            // creatures placed so far.
            yield return StartCoroutine(Rate(paddock + new Vector3(10, 0, -6)));
            // The glow and chime of the lucky births clean up after themselves.
            yield return new WaitForSecondsRealtime(12);
            // Counts top-level scene objects whose name contains "levelup" that are still there
            // after the 12-second wait.
            int left = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.parent == null && t.name.Contains("levelup"));
            Check(left == 0, $"glow and chime objects left after 12 s: {left} (must be 0)");
            // The lucky wolf that grew up earlier is passed on, so the drops test can compare it
            // with an ordinary wolf.
            yield return StartCoroutine(Compat(paddock, luckyWolf));
            // The player's saved settings are written back here, so the pictures and size scenes
            // run with the player's own values.
            Set(_oneIn, _repeat, _table, _max);
            // Only the mother, the lucky wolf and the twice lucky wolf end up in the wolf picture.
            yield return StartCoroutine(Pictures(p, paddock, wolf.Parent, luckyWolf, twiceWolf, plainWolf));
            yield return StartCoroutine(StarSizesScene(p, paddock));
            // The lifetime totals of rolls and lucky births are noted for reading the rate and the
            // other cases together.
            Note($"births rolled {BirthLuck.Rolls}, lucky {BirthLuck.Lucky}");
        }

        /// <summary>Tries the chance-one-in for real and watches how often it strikes.</summary>
        private IEnumerator Rate(Vector3 at)
        {
            // Uses the default odds of 1 in 30 with repeat on, on a 0-star sow, so births can land
            // one or two stars.
            Set(30, true, "", 2);
            Character sow = SpawnTame("Boar", at, 1, 180);
            Procreation proc = sow.GetComponent<Procreation>();
            // The counters are saved before the loop, so that only the births made here are
            // counted.
            int rolls0 = BirthLuck.Rolls, lucky0 = BirthLuck.Lucky;
            int one = 0, two = 0;
            var before = new HashSet<Character>(Character.GetAllCharacters());
            // At 1 in 30, the 1800 births should give about 60 lucky ones. The check accepts
            // anything from 35 to 85.
            const int Tries = 1800;
            for (int i = 0; i < Tries; i++)
            {
                // The pregnancy is set again before each Procreate, because each call gives birth
                // only once.
                sow.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);
                proc.Procreate();
                // Each new piglet is counted by level, 2 for one star and 3 for two stars, then
                // added to the seen set and destroyed. This keeps 1800 creatures from piling up.
                foreach (Character c in Character.GetAllCharacters().Where(x => x != null && !before.Contains(x)).ToList())
                {
                    before.Add(c);
                    if (c.GetLevel() == 2) one++;
                    if (c.GetLevel() == 3) two++;
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                if (i % 100 == 99) yield return null; // let the rest of the scene run
            }
            // Only the increases in the counters since the start of the loop are used.
            int rolled = BirthLuck.Rolls - rolls0, luck = BirthLuck.Lucky - lucky0;
            // Every birth must roll exactly once. More rolls would mean some births rolled twice,
            // and fewer would mean some were skipped.
            Check(rolled == Tries, $"{Tries} births rolled {rolled} times (must be {Tries})");
            // The lucky count must also match the piglets that were actually born with extra
            // stars. For example, 60 lucky births out of 1800 reports "1 in 30.0".
            Check(luck >= 35 && luck <= 85 && luck == one + two, $"lucky births {luck} of {Tries} = 1 in {(luck > 0 ? (float)Tries / luck : 0):0.0} (one star {one}, two stars {two}; must be 35..85, about 1 in 30)");
            Remove(sow);
        }

        /// <summary>
        /// The wolf screenshots: the plain, the lucky and the twice lucky wolf side by side,
        /// then the lucky one's hover with its blessing.
        /// </summary>
        private IEnumerator Pictures(Player p, Vector3 c, Character mother, Character lucky, Character twice, Character plain)
        {
            // The mother, the once lucky and the twice lucky wolf, set in a row 5 m north of the
            // paddock.
            var shown = new Character[] { mother, lucky, twice };
            Vector3 row = c + new Vector3(0, 0, 5);
            // Other creatures near the paddock would stand in the pictures.
            foreach (Character old in Character.GetAllCharacters().ToList())
                if (old != null && !old.IsPlayer() && !shown.Contains(old) && Vector3.Distance(old.transform.position, c) < 40) Remove(old);
            // The player stands 7 m south of the row, which is also where the camera looks from.
            Stand(p, row + new Vector3(0, 0, -7));
            // The wolves are spaced 2.4 m apart at x offsets of -2.4, 0 and 2.4, turned to yaw
            // 200, 180 and 160 so that they fan out towards a camera to the south.
            for (int i = 0; i < shown.Length; i++) Freeze(shown[i], Ground(row + new Vector3((i - 1) * 2.4f, 0, 0)), 200 - i * 20);
            // The wait lets the frozen wolves settle on the ground before the picture is taken.
            yield return new WaitForSecondsRealtime(2.5f);
            // Bearing 180 at 6 m puts the camera south of the row, 1.9 m up, looking back at it.
            yield return StartCoroutine(MainShot("s2_three_wolves", Look(row + Vector3.up * 0.55f, 180, 6, 1.9f), 45));
            // The lucky wolf looked at: the hover with its blessing.
            if (lucky != null)
            {
                // The player stands 2.6 m south of the lucky wolf and aims 0.6 m above its feet,
                // so the game opens its hover box for the wolf.
                Stand(p, lucky.transform.position + new Vector3(0, 0, -2.6f));
                yield return StartCoroutine(HudShot("s3_lucky_wolf_hover", p, lucky.transform.position + Vector3.up * 0.6f, 1.5f));
            }
            Note("screenshots in " + System.IO.Path.GetFileName(_out));
        }

        /// <summary>
        /// Frozen: no speed or turning, placed and facing a way. This is how the creatures
        /// are pinned for a still picture.
        /// </summary>
        private static void Freeze(Character c, Vector3 at, float yaw)
        {
            // A null creature is skipped, so the pictures can go ahead with whoever is left.
            if (c == null) return;
            // Zeroing every speed, including turning, keeps the AI from walking or turning the
            // creature after it has been posed.
            c.m_speed = c.m_walkSpeed = c.m_runSpeed = c.m_turnSpeed = c.m_runTurnSpeed = 0;
            Quaternion q = Quaternion.Euler(0, yaw, 0);
            // Both the transform and the rigidbody are set, so physics does not move the creature
            // back to its old pose.
            c.transform.SetPositionAndRotation(at, q);
            c.m_body.position = at;
            c.m_body.rotation = q;
            // Any leftover velocity is cleared, so the creature does not slide out of place.
            c.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>Drops, egg recipes and the feeding bowls of other mods with lucky animals.</summary>
        private IEnumerator Compat(Vector3 c, Character luckyWolf)
        {
            // Drops come first, then recipes, and then the station meal with its optional fighter
            // step.
            yield return StartCoroutine(Drops(c, luckyWolf));
            EggCooking();
            yield return StartCoroutine(StationMeal(c));
        }

        /// <summary>Recipes and cooking stations take quality-2 and blessed eggs like ordinary ones.</summary>
        private void EggCooking()
        {
            // For every enabled recipe with an egg ingredient, the inventory is filled with just
            // enough lucky quality-2 eggs and the other ingredients. The game must then accept the
            // recipe and use up all of the eggs.
            Player player = Player.m_localPlayer;
            Inventory inv = player.GetInventory();
            // An ingredient counts as an egg when its item prefab carries EggGrow.
            List<Recipe> recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_enabled && r.m_resources != null &&
                r.m_resources.Any(q => q.m_resItem != null && q.m_resItem.GetComponent<EggGrow>() != null)).ToList();
            Note("recipes with eggs: " + string.Join(", ", recipes.Select(r => r.m_item.name + " at " + (r.m_craftingStation ? r.m_craftingStation.name : "hand") + " (" +
                string.Join(" + ", r.m_resources.Where(q => q.m_resItem).Select(q => q.m_amount + " " + q.m_resItem.name)) +
                (r.m_requireOnlyOneIngredient ? ", one of them" : "") + ")")));
            Check(recipes.Count > 0, $"the game has recipes with eggs ({recipes.Count})");
            foreach (Recipe r in recipes)
            {
                // The inventory is emptied before each recipe, so leftovers from the previous one
                // cannot make up a missing ingredient.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList()) inv.RemoveItem(item);
                // The first egg ingredient of the recipe is the one that is replaced with lucky
                // eggs.
                Piece.Requirement eggReq = r.m_resources.First(q => q.m_resItem != null && q.m_resItem.GetComponent<EggGrow>() != null);
                string egg = eggReq.m_resItem.m_itemData.m_shared.m_name;
                // The other ingredients are added in full. For recipes that need only one
                // ingredient, none are added, so the eggs alone must satisfy the recipe.
                foreach (Piece.Requirement other in r.m_resources.Where(q => q.m_resItem != null && q != eggReq && q.m_amount > 0 && !r.m_requireOnlyOneIngredient))
                    inv.AddItem(other.m_resItem.gameObject.name, other.GetAmount(1), 1, 0, 0L, "", false, false);
                // At least one egg is added, even when the recipe lists an amount of 0.
                int eggs = Mathf.Max(1, eggReq.GetAmount(1));
                for (int i = 0; i < eggs; i++)
                {
                    ItemDrop.ItemData lucky = eggReq.m_resItem.m_itemData.Clone();
                    lucky.m_dropPrefab = eggReq.m_resItem.gameObject;
                    lucky.m_stack = 1;
                    lucky.m_quality = 2;
                    Blessing.Mark(lucky, 1);
                    inv.AddItem(lucky);
                }
                // The highest count the inventory reports for any single egg quality. It is only
                // shown in the message next to the actual check.
                int seen = Enumerable.Range(1, eggReq.m_resItem.m_itemData.m_shared.m_maxQuality).Max(q => inv.CountItems(egg, q, true));
                // The game's own requirement check on the player decides whether the lucky eggs
                // are enough.
                bool enough = player.HaveRequirementItems(r, false, 1, 1);
                Check(enough, $"{r.m_item.name}: {eggs} egg(s) of quality 2 are enough (the game alone sees {seen} of them)");
                // Crafting is tried only for recipes that were accepted and need all of their
                // ingredients.
                if (enough && !r.m_requireOnlyOneIngredient)
                {
                    player.ConsumeResources(r.m_resources, 1, -1, 1);
                    // Any egg left after ConsumeResources means some lucky eggs were not taken.
                    Check(inv.CountItems(egg, -1, true) == 0, $"{r.m_item.name}: making it takes the eggs ({inv.CountItems(egg, -1, true)} left, must be 0)");
                }
            }
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList()) inv.RemoveItem(item);

            // The lowest eggs are used first, so a lucky egg is the one left over.
            Recipe cooked = recipes.FirstOrDefault(r => r.m_item.name == "CookedEgg");
            // The CookedEgg test needs both that recipe and the ChickenEgg item. Without either,
            // it is skipped.
            GameObject henEgg = ObjectDB.instance.GetItemPrefab("ChickenEgg");
            if (cooked != null && henEgg != null)
            {
                // Three single eggs are prepared: a lucky quality-2 egg, a plain quality-2 egg,
                // and a plain quality-1 egg.
                ItemDrop.ItemData lucky = henEgg.GetComponent<ItemDrop>().m_itemData.Clone();
                lucky.m_dropPrefab = henEgg;
                lucky.m_stack = 1;
                lucky.m_quality = 2;
                Blessing.Mark(lucky, 1);
                inv.AddItem(lucky);
                inv.AddItem("ChickenEgg", 1, 2, 0, 0L, "", false, false);
                inv.AddItem("ChickenEgg", 1, 1, 0, 0L, "", false, false);
                // The recipe is made twice, taking two of the three eggs. The check expects the
                // lucky egg to be the one left over.
                for (int i = 0; i < 2; i++) player.ConsumeResources(cooked.m_resources, 1, -1, 1);
                // The eggs left are matched by the shared item name of ChickenEgg.
                List<ItemDrop.ItemData> left = inv.GetAllItems().Where(it => it.m_shared.m_name == henEgg.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToList();
                Check(left.Count == 1 && Blessing.Of(left[0]) == 1, "two cooked eggs from a lucky, a 1-star and a plain egg: the lucky one is left (" +
                    string.Join(", ", left.Select(it => $"q{it.m_quality} blessing {Blessing.Of(it)}")) + ")");
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList()) inv.RemoveItem(item);
            }

            // Every cooking station prefab in the scene list is checked for each conversion that
            // starts from an egg.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                if (station == null) continue;
                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    // Conversions from items without EggGrow are skipped.
                    if (conversion.m_from == null || conversion.m_from.GetComponent<EggGrow>() == null) continue;
                    ItemDrop.ItemData from = conversion.m_from.m_itemData.Clone();
                    from.m_quality = 2;
                    // A quality-2 copy of the input egg must be accepted by the station.
                    Check(station.IsItemAllowed(from), prefab.name + " takes a quality 2 " + conversion.m_from.name + " to make " + conversion.m_to?.name);
                }
            }
        }

        /// <summary>
        /// Rolls the creature's drop table a given number of times and returns the average amount
        /// of each item per kill. An item that never dropped is absent from the result. A creature
        /// without CharacterDrop gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, float> AverageDrops(Character ch, int rolls)
        {
            var sum = new Dictionary<string, float>();
            CharacterDrop drop = ch.GetComponent<CharacterDrop>();
            if (drop == null) return sum;
            for (int i = 0; i < rolls; i++)
                foreach (KeyValuePair<GameObject, int> d in drop.GenerateDropList())
                {
                    // TryGetValue leaves the running total at 0 the first time an item name is
                    // seen.
                    sum.TryGetValue(d.Key.name, out float had);
                    sum[d.Key.name] = had + d.Value;
                }
            // For example, 600 rolls that yielded 1200 hides in total give 2.00 hides per kill.
            return sum.ToDictionary(kv => kv.Key, kv => kv.Value / rolls);
        }

        /// <summary>The drops that the game multiplies with the creature's level.</summary>
        private static HashSet<string> Scaled(Character ch)
        {
            // Only drops marked to scale with level are kept, and one-per-player drops are
            // excluded. Without CharacterDrop the set is empty.
            CharacterDrop drop = ch.GetComponent<CharacterDrop>();
            return new HashSet<string>(drop?.m_drops.Where(d => d.m_prefab != null && d.m_levelMultiplier && !d.m_onePerPlayer).Select(d => d.m_prefab.name) ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Items are sorted by name, so reports from different runs line up.
        /// </summary>
        private static string Show(Dictionary<string, float> d) =>
            string.Join(", ", d.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} {kv.Value:0.00}"));

        /// <summary>Starred animals drop more, and a lucky-born one drops like a wild one of its level.</summary>
        private IEnumerator Drops(Vector3 c, Character luckyWolf)
        {
            // For each animal, a 0, 1 and 2-star tame one is spawned and its drop table rolled 600
            // times. Level-scaled drops are then expected at about twice and four times the 0-star
            // amount.
            foreach (string prefab in new[] { "Wolf", "Boar", "Lox", "Moose", "Hen", "Asksvin" })
            {
                if (ZNetScene.instance.GetPrefab(prefab) == null) { Note(prefab + " not in this pack, skipped"); continue; }
                var levels = new Dictionary<string, float>[3];
                var animals = new Character[3];
                // Levels 1 to 3 stand 3 m apart along z, at 14 m east of the paddock centre.
                for (int level = 1; level <= 3; level++) animals[level - 1] = SpawnTame(prefab, c + new Vector3(14, 0, 8 + level * 3), level);
                // Two frames pass before rolling, so the spawned creatures have finished starting
                // up.
                yield return null;
                yield return null;
                // The scaled set is taken from the 0-star animal and used for all three levels.
                HashSet<string> scaled = Scaled(animals[0]);
                for (int i = 0; i < 3; i++)
                {
                    // Each animal is removed right after its rolls, because only the averages are
                    // needed.
                    levels[i] = AverageDrops(animals[i], 600);
                    Remove(animals[i]);
                }
                Note(prefab + " drops per kill  0★: " + Show(levels[0]) + " | 1★: " + Show(levels[1]) + " | 2★: " + Show(levels[2]));
                // Only scaled items that the 0-star animal dropped at all are compared, which
                // keeps every division below away from zero.
                List<string> counted = levels[0].Keys.Where(scaled.Contains).ToList();
                // With no scaled drop to compare, the check fails instead of passing by default.
                bool ok = counted.Count > 0;
                var ratios = new List<string>();
                foreach (string item in counted)
                {
                    float zero = levels[0][item];
                    float one = levels[1].TryGetValue(item, out float o) ? o : 0;
                    float two = levels[2].TryGetValue(item, out float t) ? t : 0;
                    ratios.Add($"{item} ×{one / zero:0.0} / ×{two / zero:0.0}");
                    // Rare drops scatter more over the rolls.
                    float slack = zero < 0.5f ? 0.75f : 0.9f;
                    // Drops averaging under 0.5 per kill get slack 0.75, so they need ×1.5 and ×3.
                    // Others get slack 0.9, so they need ×1.8 and ×3.6. For example, zero 1.0, one
                    // 1.9 and two 3.5 fails, because 3.5 is below 3.6.
                    if (one < zero * 2 * slack || two < zero * 4 * slack) ok = false;
                }
                // The message lists each item's ratio at 1 star and at 2 stars.
                Check(ok, prefab + ": one star drops about twice, two stars about four times as much (" + string.Join(", ", ratios) + "; must be ≥ ×1.8 / ×3.6, rare drops ×1.5 / ×3)");
            }
            // The lucky-born level 2 wolf is compared with a 0-star tame wolf spawned for the
            // purpose.
            if (luckyWolf != null)
            {
                Character plain = SpawnTame("Wolf", c + new Vector3(14, 0, 22), 1);
                yield return null;
                yield return null;
                Dictionary<string, float> lucky = AverageDrops(luckyWolf, 600);
                Dictionary<string, float> ordinary = AverageDrops(plain, 600);
                Remove(plain);
                // Trophies are left out of both sums, since they do not scale with level.
                float luckySum = lucky.Where(kv => kv.Key != "TrophyWolf").Sum(kv => kv.Value);
                float plainSum = ordinary.Where(kv => kv.Key != "TrophyWolf").Sum(kv => kv.Value);
                // The lucky wolf must drop at least 1.8 times the plain wolf's items per kill,
                // matching the ×2 expected of a wild 1-star wolf.
                Check(luckySum >= plainSum * 1.8f, $"a lucky-born 1-star wolf drops like a wild 1-star one: {luckySum:0.00} items per kill against {plainSum:0.00} for a 0-star wolf ({Show(lucky)})");
            }
        }

        /// <summary>A lucky hen turned into a fighter by CluckFighters keeps its star and blessing.</summary>
        private IEnumerator Fighter(Character hen)
        {
            // Compat.Find gives null when the mod or the type is not there. The fighter test is
            // then only noted.
            Type brood = StarbornBreeding.Gameplay.Compat.Find("CluckFighters", "CluckFighters.Gameplay.HenBrood");
            if (brood == null)
            {
                Note("CluckFighters not installed, fighter test skipped");
                yield break;
            }
            // The lucky hen must carry the mod's HenBrood component. If it does not, that counts
            // as a failure.
            Component part = hen != null ? hen.GetComponent(brood) : null;
            if (part == null)
            {
                Check(false, "the lucky hen has CluckFighters' HenBrood");
                yield break;
            }
            // Characters present before the turn, so the fighter can be told apart from them.
            var chars = new HashSet<Character>(Character.GetAllCharacters());
            Vector3 at = hen.transform.position;
            // The mod's Turn method is called by reflection, with no arguments, on the hen's
            // component.
            AccessTools.Method(brood, "Turn").Invoke(part, null);
            yield return null;
            // The fighter is the new character within 3 m of where the hen stood.
            Character fighter = Character.GetAllCharacters().FirstOrDefault(x => x != null && !chars.Contains(x) && Vector3.Distance(x.transform.position, at) < 3);
            Check(fighter != null && fighter.GetLevel() == 2 && Blessing.Of(fighter) == 1,
                $"the lucky hen turned into {(fighter ? Utils.GetPrefabName(fighter.gameObject) : "nothing")} level {fighter?.GetLevel()} blessing {Blessing.Of(fighter)} (must be 2 and 1)");
            // An empty hover is used when the fighter is missing or is not tame-able, which makes
            // the check below fail.
            string hover = fighter != null && fighter.GetComponent<Tameable>() != null ? fighter.GetComponent<Tameable>().GetHoverText() : "";
            Check(Plain(hover).Contains(Plain(Blessing.Line(1))), "fighter hover keeps the blessing: " + Plain(hover));
            Remove(fighter);
        }

        /// <summary>
        /// Called with the object to host the test. Nothing happens unless the test variable names
        /// a report folder.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            string dir = Environment.GetEnvironmentVariable("STARBORNBREEDING_SELFTEST");
            if (string.IsNullOrEmpty(dir)) return;
            // Keeps the game running while its window is not focused, so an unattended run does
            // not stall.
            Application.runInBackground = true;
            string[] args = Environment.GetCommandLineArgs();
            bool scratch = false;
            // The loop stops one short of the end, so args[i + 1] always exists when "-savedir" is
            // matched.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                {
                    System.IO.Directory.CreateDirectory(args[i + 1]);
                    // The scratch folder is created and handed to the game as its save data path.
                    Utils.SetSaveDataPath(args[i + 1]);
                    scratch = true;
                }
            }
            // Without -savedir the test does not start, so the throwaway profile and world are not
            // written to the normal save location.
            if (!scratch)
            {
                StarbornBreedingPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }
            // _out is set before Start runs, which creates the folder and begins the run.
            host.AddComponent<SelfTest>()._out = dir;
        }

        /// <summary>
        /// A flag is on only when its variable is exactly "1". Any other value, or an unset
        /// variable, counts as off.
        /// </summary>
        private static bool Flag(string name) =>
            (Environment.GetEnvironmentVariable("STARBORNBREEDING_SELFTEST_" + name) ?? "") == "1";

        private void Start()
        {
            // The report folder is created before anything writes to it.
            System.IO.Directory.CreateDirectory(_out);
            // Errors and exceptions logged anywhere in the game during the run are collected into
            // the report.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // Only errors and exceptions are kept, each with its stack trace, so warnings and info
            // lines stay out of the report.
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        private IEnumerator Run()
        {
            // Waits up to 600 s of real time for the title screen and the item database. After
            // that limit the run goes on anyway.
            float timeout = Time.realtimeSinceStartup + 600;
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout) yield return null;
            // An extra 4 seconds after both exist, before the world is entered.
            yield return new WaitForSecondsRealtime(4);
            // Without the WORLD flag, nothing is tested, and the report holds only the "RESULT
            // pass 0 fail 0" line plus any logged errors.
            if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                // If no player spawned, neither test is run, and the report keeps the world lines
                // written by EnterWorld.
                if (Player.m_localPlayer != null)
                {
                    // RESEARCH replaces Births and does not add to it.
                    if (Flag("RESEARCH")) yield return StartCoroutine(Safe(Research()));
                    else yield return StartCoroutine(Safe(Births()));
                }
            }
            // The final count line is written last. The full report is then flushed before
            // quitting.
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            // The log hook is removed before quitting, so later messages do not add to the
            // finished report.
            Application.logMessageReceived -= OnLog;
            // Half a second passes before Quit, after the report file has been written.
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>Runs a step and turns an exception in it into a failure instead of a hang.</summary>
        private IEnumerator Safe(IEnumerator inner)
        {
            // Steps the inner coroutine by hand instead of yielding it directly.
            while (true)
            {
                object current;
                // C# does not allow yield return inside a try block that has a catch clause. So
                // only MoveNext and Current are guarded here, and the yield is done outside the
                // try.
                try
                {
                    // When the inner step ends normally, this wrapper ends too, and the caller
                    // waiting on it resumes.
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    // The exception and its stack go into the report, and the step counts as one
                    // failure. Control returns to the caller instead of the step hanging.
                    _report.Add("step failed: " + e);
                    _fail++;
                    yield break;
                }
                // Each value the inner step yields, such as a wait or a nested Coroutine, is
                // passed on to Unity unchanged.
                yield return current;
            }
        }

        /// <summary>
        /// Every coroutine of the run goes through Safe, so an exception in a nested step such as
        /// Rate or Family counts as a failure and the step waiting on it resumes instead of hanging.
        /// </summary>
        private new Coroutine StartCoroutine(IEnumerator routine) => base.StartCoroutine(Safe(routine));

        /// <summary>
        /// The whole report is rewritten on each flush, so the file always holds every line
        /// collected so far.
        /// </summary>
        private void Flush() => System.IO.File.WriteAllLines(System.IO.Path.Combine(_out, "report.txt"), _report);

        /// <summary>Writes down the breeding, growth, egg, effect and model data of the game's prefabs.</summary>
        private IEnumerator Research()
        {
            // Collects breeding and size facts from every prefab the game knows and writes them to
            // the report, then runs Sizes.
            ZNetScene scene = ZNetScene.instance;
            // Prefabs from both lists are merged. Only the first of each name is kept, and the
            // list is sorted by name, so each prefab is reported once in a fixed order.
            List<GameObject> prefabs = scene.m_prefabs.Concat(scene.m_namedPrefabs.Values).Where(p => p != null)
                .GroupBy(p => p.name).Select(g => g.First()).OrderBy(p => p.name).ToList();
            _report.Add("research: prefabs " + prefabs.Count);
            foreach (GameObject go in prefabs)
            {
                Procreation proc = go.GetComponent<Procreation>();
                if (proc == null) continue;
                // One PROC line per prefab with Procreation: its offspring, partner, minimum
                // offspring level, love points, pregnancy time and chance, and creature cap.
                _report.Add($"PROC {go.name} lvlSetups {LevelSetups(go)} | offspring {Describe(proc.m_offspring)} | noPartner {Describe(proc.m_noPartnerOffspring)} " +
                    $"| partner {proc.m_seperatePartner?.name} minLevel {proc.m_minOffspringLevel} love {proc.m_requiredLovePoints} preg {proc.m_pregnancyDuration} s chance {proc.m_pregnancyChance} max {proc.m_maxCreatures}");
            }
            // A GROW line for prefabs that grow up, and an EGG line for those that hatch. A prefab
            // can produce both lines.
            foreach (GameObject go in prefabs)
            {
                Growup grow = go.GetComponent<Growup>();
                if (grow != null)
                    _report.Add($"GROW {go.name} tame {go.GetComponent<Tameable>() != null} lvlSetups {LevelSetups(go)} → {grow.m_grownPrefab?.name} in {grow.m_growTime} s " +
                        "alt " + (grow.m_altGrownPrefabs == null ? "" : string.Join("/", grow.m_altGrownPrefabs.Select(a => a.m_prefab?.name + ":" + a.m_weight))));
                EggGrow egg = go.GetComponent<EggGrow>();
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (egg != null)
                    _report.Add($"EGG {go.name} '{item?.m_itemData?.m_shared?.m_name}' → {egg.m_grownPrefab?.name} in {egg.m_growTime} s tamed {egg.m_tamed} fire {egg.m_requireNearbyFire} roof {egg.m_requireUnderRoof} " +
                        $"maxQ {item?.m_itemData?.m_shared?.m_maxQuality} scaleByQ {item?.m_itemData?.m_shared?.m_scaleByQuality} stack {item?.m_itemData?.m_shared?.m_maxStackSize}");
            }
            // The Player prefab's effect lists are found by reflection on every instance field of
            // type EffectList, whether public or not.
            Player player = scene.GetPrefab("Player")?.GetComponent<Player>();
            if (player != null)
            {
                // Empty or missing lists are skipped. [net] marks effect prefabs with a ZNetView,
                // and [attach] marks effects attached to the player.
                foreach (FieldInfo field in typeof(Player).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(EffectList)))
                {
                    var effects = (EffectList)field.GetValue(player);
                    if (effects?.m_effectPrefabs != null && effects.m_effectPrefabs.Length != 0)
                        _report.Add("PLAYERFX " + field.Name + ": " + string.Join(", ", effects.m_effectPrefabs.Select(d => d.m_prefab == null ? "null" :
                            d.m_prefab.name + (d.m_prefab.GetComponent<ZNetView>() ? "[net]" : "") + (d.m_attach ? "[attach]" : ""))));
                }
            }
            // Case-insensitive name fragments used to pick candidate effect prefabs out of those
            // named vfx_, sfx_ or fx_.
            string[] look = { "levelup", "upgrade", "spark", "luck", "gift", "magic", "shimmer", "bless", "star", "rune", "pray", "offer", "guardian", "power", "fx_lootspawn", "chime", "bell" };
            List<string> fx = prefabs.Where(p => (p.name.StartsWith("vfx_") || p.name.StartsWith("sfx_") || p.name.StartsWith("fx_")) &&
                    look.Any(l => p.name.IndexOf(l, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(p => p.name + (p.GetComponent<ZNetView>() ? "[net]" : "")).ToList();
            _report.Add("FX " + string.Join(" ", fx));
            // A young and an adult MODEL line for each prefab that grows into another prefab.
            foreach (GameObject go in prefabs)
            {
                Growup grow = go.GetComponent<Growup>();
                if (grow == null || grow.m_grownPrefab == null) continue;
                _report.Add("MODEL young " + ModelInfo(go));
                _report.Add("MODEL adult " + ModelInfo(grow.m_grownPrefab));
            }
            // The research lines are flushed before Sizes spawns creatures, so they survive a
            // failure there.
            Flush();
            yield return StartCoroutine(Sizes());
        }

        /// <summary>
        /// One line per model: the root scale, the scale of a "Visual" child, the LevelEffects
        /// scale, and each skinned mesh's height, length, root bone, scale and vertex count.
        /// </summary>
        private static string ModelInfo(GameObject go)
        {
            // Inactive children are included in the search, so components that are switched off
            // are still reported.
            LevelEffects le = go.GetComponentInChildren<LevelEffects>(true);
            Transform visual = go.transform.Find("Visual");
            IEnumerable<string> meshes = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh != null).Select(r =>
                $"{r.name}:{r.sharedMesh.name} h{r.sharedMesh.bounds.size.y:0.000} len{Mathf.Max(r.sharedMesh.bounds.size.x, r.sharedMesh.bounds.size.z):0.000} " +
                $"bone {(r.rootBone ? r.rootBone.name : "-")} x{(r.rootBone ? r.rootBone.lossyScale.y : 0f):0.000} r x{r.transform.lossyScale.y:0.000} verts {r.sharedMesh.vertexCount}");
            return string.Format("{0} root {1:0.00} visual {2} le {3} | ", go.name, go.transform.localScale.x,
                visual ? visual.localScale.x.ToString("0.00") : "-",
                le ? le.name + " " + le.transform.localScale.x.ToString("0.00") : "-") + string.Join(" ; ", meshes);
        }

        /// <summary>Height and length of the creature as drawn in its current pose.</summary>
        internal static Vector2 Baked(Character c)
        {
            // Measures a creature as drawn: each enabled skinned mesh is baked in its current
            // pose, and its points are placed in world space to grow a single box. The result is
            // the box's height and its longer horizontal side.
            bool any = false;
            Bounds box = default;
            var mesh = new Mesh();
            var verts = new List<Vector3>();
            // Only active, enabled renderers with a mesh count.
            foreach (SkinnedMeshRenderer r in c.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Renderers whose name contains "sad" are left out, in any letter case.
                if (!r.enabled || r.sharedMesh == null || r.name.IndexOf("sad", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // One Mesh object is reused for every renderer and destroyed at the end.
                r.BakeMesh(mesh);
                mesh.GetVertices(verts);
                // The matrix carries the renderer's world position and rotation, with a unit
                // scale.
                Matrix4x4 m = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                // Every third vertex is used, which is enough to find the outline at a third of
                // the cost.
                for (int i = 0; i < verts.Count; i += 3)
                {
                    Vector3 p = m.MultiplyPoint3x4(verts[i]);
                    if (any) box.Encapsulate(p);
                    else
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                }
            }
            UnityEngine.Object.Destroy(mesh);
            // A creature with no drawable mesh measures as zero.
            return any ? new Vector2(box.size.y, Mathf.Max(box.size.x, box.size.z)) : Vector2.zero;
        }

        /// <summary>
        /// The number of star size setups on the model's LevelEffects, or -1 when there is none.
        /// Missing and empty can then be told apart in the report.
        /// </summary>
        private static int LevelSetups(GameObject go)
        {
            LevelEffects le = go != null ? go.GetComponentInChildren<LevelEffects>(true) : null;
            return le?.m_levelSetups?.Count ?? -1;
        }

        /// <summary>
        /// A short label for a prefab: its kind, whether it is tame-able, and its level setups. A
        /// null prefab gives "-".
        /// </summary>
        private static string Describe(GameObject go)
        {
            if (go == null) return "-";
            // The kinds are checked in order, so an egg that is also an item drop is reported as
            // "egg".
            string kind = go.GetComponent<Character>() ? "creature" : go.GetComponent<EggGrow>() ? "egg" : go.GetComponent<ItemDrop>() ? "item" : "other";
            return $"{go.name} ({kind}, tame {go.GetComponent<Tameable>() != null}, lvlSetups {LevelSetups(go)})";
        }

        /// <summary>Creates the throwaway character and world and waits until the player stands in it.</summary>
        private IEnumerator EnterWorld()
        {
            // The throwaway profile and world are created under the save path set by TryStart. The
            // game then loads into them as a local server.
            FejdStartup start = FejdStartup.instance;
            if (start == null)
            {
                _report.Add("world: no FejdStartup");
                yield break;
            }
            // The fixed profile name means each run reuses the same test character file in the
            // scratch folder.
            var profile = new PlayerProfile("starborntester", FileHelpers.FileSource.Legacy);
            profile.SetName("Breeder");
            // m_firstSpawn is turned off before saving, so the new character does not go through
            // the first-spawn arrival.
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("starborntester", FileHelpers.FileSource.Legacy);
            // A fixed world name and seed give the same terrain on every run, so the paddock
            // search finds comparable spots.
            var world = new World("StarbornTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            world.SaveWorldFWLData(DateTime.Now);
            start.m_world = world;
            start.m_startingWorld = true;
            // The game hosts the world itself, as in a single-player start.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            start.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);
            // Waits up to 300 s for the player and the scene to exist and for the arrival teleport
            // to end.
            float timeout = Time.realtimeSinceStartup + 300;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout) yield return null;
            if (Player.m_localPlayer == null)
            {
                _report.Add("world: player never spawned");
                yield break;
            }
            // Six more seconds let the zones around the player finish loading before the tests
            // start placing creatures.
            yield return new WaitForSecondsRealtime(6);
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        /// <summary>
        /// The local x scale of the model's LevelEffects object, where star sizes are applied, or 0
        /// when there is none.
        /// </summary>
        private static float VisualScale(Character c)
        {
            LevelEffects le = c.GetComponentInChildren<LevelEffects>(true);
            return le != null ? le.transform.localScale.x : 0;
        }

        /// <summary>
        /// The model's scale in world space. It is taken from LevelEffects if present, else from a
        /// "Visual" child, else from the root, so root scaling is included.
        /// </summary>
        private static float ModelWorld(Character c)
        {
            LevelEffects le = c.GetComponentInChildren<LevelEffects>(true);
            Transform t = le != null ? le.transform : c.transform.Find("Visual") ?? c.transform;
            return t.lossyScale.x;
        }

        /// <summary>
        /// The world scales of a row, with "-" for a creature that is missing.
        /// </summary>
        private static string Worlds(List<Character> row) =>
            string.Join(" / ", row.Select(c => c != null ? ModelWorld(c).ToString("0.000") : "-"));

        /// <summary>
        /// A row steps up when all three are present and each model is larger than the one before.
        /// For example, with step 1.08, scales of 1.0, 1.1 and 1.2 pass, since 1.1 ≥ 1.08 and 1.2 ≥
        /// 1.144.
        /// </summary>
        private static bool StepsUp(List<Character> row, float step) =>
            row.All(x => x != null) && ModelWorld(row[1]) >= ModelWorld(row[0]) * step && ModelWorld(row[2]) >= ModelWorld(row[1]) * 1.04f;

        /// <summary>The drawn size of each creature in a row, averaged over a few frames.</summary>
        private IEnumerator Measure(List<Character> row, float[] into)
        {
            // The output is zeroed first, so a missing creature measures 0.
            for (int i = 0; i < into.Length; i++) into[i] = 0;
            // Eight samples, 0.3 s apart, smooth out idle animation.
            for (int k = 0; k < 8; k++)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    if (row[i] == null) continue;
                    Vector2 size = Baked(row[i]);
                    // Each sample adds a eighth of the mean of height and length. For example, 0.8
                    // m high and 1.2 m long adds 1.0 / 8 per sample.
                    into[i] += (size.x + size.y) / 2 / 8;
                }
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        /// <summary>A 0, 1 and 2-star creature side by side, tamed where they can be.</summary>
        private IEnumerator Row(string prefab, string born, Vector3 at, float gap, List<Character> into, float yaw = 90)
        {
            // Adds three creatures to the list at levels 1, 2 and 3, so each index equals the star
            // count.
            for (int i = 0; i <= 2; i++)
            {
                GameObject pf = ZNetScene.instance.GetPrefab(prefab);
                // A missing prefab still adds a null for that level, so the list always holds
                // three entries in star order.
                if (pf == null) { into.Add(null); continue; }
                // Spaced by gap along x at offsets of -gap, 0 and +gap, 0.2 m above the ground.
                GameObject go = UnityEngine.Object.Instantiate(pf, Ground(at + new Vector3((i - 1) * gap, 0, 0)) + Vector3.up * 0.2f, Quaternion.Euler(0, yaw, 0));
                var c = go.GetComponent<Character>();
                // A non-empty marker is stored as an int of 1 in the ZDO under the marker's hashed
                // name.
                if (born != "") go.GetComponent<ZNetView>().GetZDO().Set(born.GetStableHashCode(), 1, false);
                if (c.GetComponent<Tameable>() != null) c.SetTamed(true);
                // Level 1 is the prefab's default, so only the starred ones are set.
                if (i > 0) c.SetLevel(i + 1);
                into.Add(c);
            }
            // The wait lets the creatures land and apply their star sizes before they are pinned
            // in place.
            yield return new WaitForSecondsRealtime(2.5f);
            // The creatures are frozen at their ground spots facing the same way.
            Hold(into, at, gap, yaw);
        }

        /// <summary>
        /// Puts each creature of a row back on its spot and freezes it. Missing ones are skipped.
        /// </summary>
        private static void Hold(List<Character> row, Vector3 at, float gap, float yaw)
        {
            for (int i = 0; i < row.Count; i++)
                if (row[i] != null) Freeze(row[i], Ground(at + new Vector3((i - 1) * gap, 0, 0)), yaw);
        }

        /// <summary>
        /// For drawn sizes the 1-star may be up to 7% below the 0-star, and the 2-star up to 3%
        /// below the 1-star, but the 2-star must be over 8% above the 0-star. For example, 1.00,
        /// 0.95 and 1.10 passes.
        /// </summary>
        private static bool Drawn(float[] s) => s[1] > s[0] * 0.93f && s[2] > s[1] * 0.97f && s[2] > s[0] * 1.08f;

        /// <summary>
        /// The two born markers map to their riding mods' plugin ids. Any other marker is looked up
        /// as a plugin id itself.
        /// </summary>
        private static bool BornModLoaded(string born) =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(born == "pr_born" ? "zap.pigriding" : born == "br_born" ? "zap.bearriding" : born);

        private static string Sizes(float[] s) => string.Join(" / ", s.Select(x => x.ToString("0.00")));

        /// <summary>
        /// An animal's 0 to 2-star rows: the adults, the young and, with its riding mod, the
        /// born adults. Each row is measured; <c>shot</c> names the screenshot of all of them.
        /// </summary>
        private IEnumerator Family(string adult, string young, Vector3 at, float gap, string born = "", string shot = null, float camDist = 0)
        {
            // An animal missing from the game is noted and skipped rather than failed.
            if (ZNetScene.instance.GetPrefab(adult) == null) { Note(adult + " not in this pack, skipped"); yield break; }
            // The born marker only counts while its riding mod is loaded.
            if (born != "" && !BornModLoaded(born)) { Note(born + ": its mod is not loaded, born row skipped"); born = ""; }
            // The player stands north of the rows, at 60% of the camera distance when one is given
            // and 6 m otherwise.
            Stand(Player.m_localPlayer, at + new Vector3(0, 0, camDist > 0 ? camDist * 0.6f : 6));
            var grown = new List<Character>();
            var small = new List<Character>();
            var borns = new List<Character>();
            // Adults stand at the given spot, the young 0.9 gaps to the north, and the born adults
            // 1.1 gaps to the south.
            Vector3 aAt = at, yAt = at + new Vector3(0, 0, gap * 0.9f), bAt = at + new Vector3(0, 0, -gap * 1.1f);
            // Each row waits for its own creatures to settle before the next row is spawned.
            yield return StartCoroutine(Row(adult, "", aAt, gap, grown));
            if (young != null) yield return StartCoroutine(Row(young, "", yAt, gap * 0.8f, small));
            if (born != "") yield return StartCoroutine(Row(adult, born, bAt, gap * 1.2f, borns));
            // All rows are pinned again once every row exists, since the earlier rows kept moving
            // while the later ones were settling.
            Hold(grown, aAt, gap, 90);
            Hold(small, yAt, gap * 0.8f, 90);
            Hold(borns, bAt, gap * 1.2f, 90);
            // The drawn sizes of the adult, young and born rows, filled in by Measure.
            float[] s = new float[3], y = new float[3], b = new float[3];
            yield return StartCoroutine(Measure(grown, s));
            // The model scales must step up and the drawn sizes must agree with them.
            Check(StepsUp(grown, 1.08f) && Drawn(s), $"{adult} grows with its stars: model {Worlds(grown)}, drawn {Sizes(s)} m");
            // The young are measured only when all three were spawned.
            if (young != null && small.All(x => x != null))
            {
                yield return StartCoroutine(Measure(small, y));
                Check(StepsUp(small, 1.08f) && y[1] > y[0] && y[2] > y[1],
                    $"{young} grows with its stars: model {Worlds(small)}, drawn {Sizes(y)} m");
                // A 2-star young stays below a plain adult but closes at least 35 % of the gap to it.
                float gapGain = s[0] - y[0] > 0.001f ? (y[2] - y[0]) / (s[0] - y[0]) : 0;
                // For example, a plain adult of 1.0 m, a plain young of 0.5 m and a 2-star young
                // of 0.7 m close 40% of the gap and stay below 0.97 m, so the check passes.
                Check(y[2] < s[0] * 0.97f && gapGain >= 0.35f,
                    $"a 2-star {young} ({y[2]:0.00} m) stays below a plain {adult} ({s[0]:0.00} m) and closes {gapGain:P0} of the gap (plain young {y[0]:0.00} m)");
            }
            if (born != "")
            {
                // A null in the born row means a prefab was missing. This is only noted.
                if (borns.Any(x => x == null)) { Note(born + " family not in this pack"); }
                else
                {
                    yield return StartCoroutine(Measure(borns, b));
                    Check(StepsUp(borns, 1.08f) && Drawn(b), $"{adult} {born} grows with its stars: model {Worlds(borns)}, drawn {Sizes(b)} m");
                }
            }
            // The rows are pinned once more just before the picture, so none has moved since being
            // measured.
            if (shot != null)
            {
                Hold(grown, aAt, gap, 90);
                Hold(small, yAt, gap * 0.8f, 90);
                Hold(borns, bAt, gap * 1.2f, 90);
                yield return null;
                // Without a camera distance, the camera stands 3.2 gaps away.
                float d = camDist > 0 ? camDist : gap * 3.2f;
                // Bearing 0 puts the camera north of the rows, looking south at them from 30% of
                // its distance above the ground.
                yield return StartCoroutine(MainShot(shot, Look(at + new Vector3(0, gap * 0.15f, 0), 0, d, d * 0.3f), 50));
            }
            // All creatures of the three rows are removed. Missing ones are ignored by Remove.
            foreach (Character c in grown.Concat(small).Concat(borns)) Remove(c);
            yield return null;
        }

        /// <summary>
        /// Spawns one untamed creature at a level, with both born keys set to -1 in its ZDO. A
        /// missing prefab gives null.
        /// </summary>
        private static Character One(string prefab, int level, Vector3 at)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(pf, Ground(at) + Vector3.up * 0.2f, Quaternion.identity);
            var c = go.GetComponent<Character>();
            ZDO z = c.GetComponent<ZNetView>().GetZDO();
            // This is unlike Row, which writes 1 under a born key only for the born rows.
            z.Set("pr_born".GetStableHashCode(), -1, false);
            z.Set("br_born".GetStableHashCode(), -1, false);
            if (level > 1) c.SetLevel(level);
            return c;
        }

        /// <summary>The scale of the creature's root (1.0 is the prefab's size).</summary>
        private static float RootScale(Character c) =>
            c != null ? c.transform.localScale.x : 0;

        /// <summary>
        /// Three stars on a full-grown boar, hen, bear and moose, and the world's enemy size
        /// setting on bears and a boar.
        /// </summary>
        private IEnumerator BeyondAndWorld(Vector3 at)
        {
            // Each of these four is level 4, which is 3 stars.
            var made = new List<Character> { One("Boar", 4, at + new Vector3(-3, 0, 0)), One("Hen", 4, at), One("Bjorn", 4, at + new Vector3(4, 0, -4)), One("Moose", 4, at + new Vector3(-6, 0, -6)) };
            // One second lets the star sizes apply before they are read.
            yield return new WaitForSecondsRealtime(1);
            // Each check allows a difference of up to 0.01 from the expected scale.
            Check(Mathf.Abs(VisualScale(made[0]) - 1.30f) < 0.01f, $"a 3-star boar keeps growing: model {VisualScale(made[0]):0.00} (must be 1.30; the game leaves 1.00)");
            Check(Mathf.Abs(VisualScale(made[1]) - 2.60f) < 0.01f, $"a 3-star hen keeps growing: model {VisualScale(made[1]):0.00} (must be 2.60)");
            // A bear only outgrows its cap when a mod has made it tame-able.
            bool tame = made[2] != null && made[2].GetComponent<Tameable>() != null;
            // A tame-able bear must reach a root scale of 1.7, while a wild one stays at 1.0.
            float bearRoot = tame ? 1.7f : 1.0f;
            Check(Mathf.Abs(RootScale(made[2]) - bearRoot) < 0.01f, $"a 3-star bear: root {RootScale(made[2]):0.00} (must be {bearRoot:0.00}; {(tame ? "tame-able with Bear Riding, keeps growing" : "a wild monster without Bear Riding, as in the game")})");
            Check(Mathf.Abs(VisualScale(made[3]) - 1.30f) < 0.01f, $"a 3-star moose keeps growing: model {VisualScale(made[3]):0.00} (must be 1.30)");
            foreach (var c in made) Remove(c);
            made.Clear();
            yield return null;
            // The world's enemy size is changed only for the next checks and restored afterwards.
            float was = Game.m_enemySpeedSize;
            // The bears and the boar below are spawned after the change, so they pick up the 1.2
            // size.
            Game.m_enemySpeedSize = 1.2f;
            made.Add(One("Bjorn", 1, at + new Vector3(-4, 0, -4)));
            made.Add(One("Bjorn", 2, at + new Vector3(4, 0, -4)));
            made.Add(One("Boar", 2, at));
            yield return new WaitForSecondsRealtime(1);
            // Refresh is called so the star sizes are applied again with the new world setting.
            StarSizes.Refresh();
            yield return null;
            // For example, a 1-star bear with a root of 1.56 is 1.2 × 1.3, the world size times
            // the bear's star step.
            Check(Mathf.Abs(RootScale(made[0]) - 1.20f) < 0.01f && Mathf.Abs(RootScale(made[1]) - 1.56f) < 0.01f, $"bears keep the world's enemy size 1.2: roots {RootScale(made[0]):0.00} / {RootScale(made[1]):0.00} (must be 1.20 / 1.56; the game alone 1.20 / 1.30)");
            Check(Mathf.Abs(RootScale(made[2]) - 1.20f) < 0.01f && Mathf.Abs(VisualScale(made[2]) - 1.10f) < 0.01f, $"a 1-star boar in that world: root {RootScale(made[2]):0.00}, model {VisualScale(made[2]):0.00} (must be 1.20, 1.10)");
            // The world value is restored before the next families are spawned.
            Game.m_enemySpeedSize = was;
            foreach (var c in made) Remove(c);
            yield return null;
        }

        /// <summary>
        /// The star sizes: the families by star, the hen's model under StarGrowth,
        /// StarGrowthPerAnimal, FixStarSizes and MinStarStep, and the sizes past the game's caps.
        /// </summary>
        private IEnumerator StarSizesScene(Player p, Vector3 c)
        {
            // All of the star size rows stand 24 m south of the paddock centre.
            Vector3 at = c + new Vector3(0, 0, -24);
            // Non-player creatures within 70 m are removed, so that they do not stand in the
            // family pictures.
            foreach (Character old in Character.GetAllCharacters().ToList())
                if (old != null && !old.IsPlayer() && Vector3.Distance(old.transform.position, c) < 70) Remove(old);
            yield return null;
            // The hen family is checked and photographed first, with the camera 5 m away.
            yield return StartCoroutine(Family("Hen", "Chicken", at, 1.3f, "", shot: "s5_hens_by_stars", camDist: 5));
            var hen = new List<Character>();
            // A separate hen row is kept in place, so the config changes below can be watched on
            // the same three hens.
            yield return StartCoroutine(Row("Hen", "", at, 1.3f, hen));
            // The expected steps are 0.2 per star on a 2.00 model: 2.00, 2.20 and 2.40.
            Check(Mathf.Abs(VisualScale(hen[1]) - 2.2f) < 0.01f && Mathf.Abs(VisualScale(hen[2]) - 2.4f) < 0.01f, $"hen models {VisualScale(hen[0]):0.00} / {VisualScale(hen[1]):0.00} / {VisualScale(hen[2]):0.00} (must be 2.00 / 2.20 / 2.40; the game alone 2.00 / 1.10 / 1.20)");
            // StarGrowth 2 doubles every star on the spot, no restart needed.
            Cfg.StarGrowth.Value = 2;
            // One frame is enough for the new setting to be picked up, without a restart.
            yield return null;
            // With StarGrowth 2, each 0.2 step becomes 0.4, so 2.20 becomes 2.40 and 2.40 becomes
            // 2.80.
            Check(Mathf.Abs(VisualScale(hen[1]) - 2.4f) < 0.01f && Mathf.Abs(VisualScale(hen[2]) - 2.8f) < 0.01f, $"StarGrowth 2 takes effect at once: hen models {VisualScale(hen[1]):0.00} / {VisualScale(hen[2]):0.00} (must be 2.40 / 2.80)");
            Cfg.StarGrowth.Value = 1;
            // StarGrowth is set back to 1 first, so only the per-animal entry Hen:2 doubles the
            // hen's step.
            Cfg.StarGrowthPerAnimal.Value = "Hen:2";
            yield return null;
            Check(Mathf.Abs(VisualScale(hen[1]) - 2.4f) < 0.01f, $"StarGrowthPerAnimal Hen:2: 1-star hen model {VisualScale(hen[1]):0.00} (must be 2.40)");
            Cfg.StarGrowthPerAnimal.Value = "";
            // With FixStarSizes off and no MinStarStep the game's own size comes back.
            Cfg.FixStarSizes.Value = false;
            // With both settings off, the game's own 1.10 for a 1-star hen is expected.
            Cfg.MinStarStep.Value = 0.0f;
            yield return null;
            Check(Mathf.Abs(VisualScale(hen[1]) - 1.10f) < 0.01f, $"FixStarSizes off and MinStarStep 0 give the game's size back: 1-star hen model {VisualScale(hen[1]):0.00} (must be 1.10)");
            // Both settings are set back to true and 0.1 before the next families are spawned.
            Cfg.FixStarSizes.Value = true;
            Cfg.MinStarStep.Value = 0.1f;
            yield return null;
            foreach (var h in hen) Remove(h);
            // The 3-star and world size checks run next, at the same spot.
            yield return StartCoroutine(BeyondAndWorld(at));
            // The remaining families follow. Only the wolves, boars and bears are photographed,
            // and the boars and bears also get their riding mods' born rows.
            yield return StartCoroutine(Family("Wolf", "Wolf_cub", at, 2.6f, "", shot: "s6_wolves_by_stars", camDist: 9));
            yield return StartCoroutine(Family("Boar", "Boar_piggy", at, 2.4f, "pr_born", shot: "s7_boars_by_stars", camDist: 10));
            yield return StartCoroutine(Family("Bjorn", "Bjorn_cub", at, 6.5f, "br_born", shot: "s8_bears_by_stars", camDist: 26));
            yield return StartCoroutine(Family("Moose", "Moose_calf", at, 5));
            yield return StartCoroutine(Family("Lox", "Lox_Calf", at, 8));
            yield return StartCoroutine(Family("Asksvin", "Asksvin_hatchling", at, 4));
        }

        /// <summary>Young against adult, and every animal's size by star, written to the report.</summary>
        private IEnumerator Sizes()
        {
            // Writes the measured sizes of young against adult, and of every animal at 0 to 2
            // stars, to the report for reading by hand.
            Player p = Player.m_localPlayer;
            // A fresh flat meadow spot near the player, cleared within 30 m.
            Vector3 at = FlatSpot(p.transform.position);
            Stand(p, at + new Vector3(0, 0, -8));
            yield return new WaitForSecondsRealtime(2);
            ClearArea(at, 30);
            // Each pair is spawned untamed, the young 3 m west and the adult 4 m east of the spot.
            foreach (var (young, adult) in new[] { ("Chicken", "Hen"), ("Wolf_cub", "Wolf"), ("Boar_piggy", "Boar"), ("Bjorn_cub", "Bjorn"), ("Lox_Calf", "Lox"), ("Moose_calf", "Moose"), ("Asksvin_hatchling", "Asksvin") })
            {
                // Pairs with a missing young or adult are skipped without a note.
                if (ZNetScene.instance.GetPrefab(young) == null || ZNetScene.instance.GetPrefab(adult) == null) continue;
                Character small = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(young), Ground(at + new Vector3(-3, 0, 0)) + Vector3.up * 0.2f, Quaternion.identity).GetComponent<Character>();
                Character big = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(adult), Ground(at + new Vector3(4, 0, 0)) + Vector3.up * 0.2f, Quaternion.identity).GetComponent<Character>();
                // Two seconds let both creatures settle before they are measured.
                yield return new WaitForSecondsRealtime(2);
                var smallSizes = new List<Vector2>();
                var bigSizes = new List<Vector2>();
                // Six baked measures, 0.4 s apart, are averaged per creature.
                for (int i = 0; i < 6; i++)
                {
                    smallSizes.Add(Baked(small));
                    bigSizes.Add(Baked(big));
                    yield return new WaitForSecondsRealtime(0.4f);
                }
                // The x of a baked size is the height and the y is the length.
                float smallHeight = smallSizes.Average(v => v.x), smallLength = smallSizes.Average(v => v.y);
                float bigHeight = bigSizes.Average(v => v.x), bigLength = bigSizes.Average(v => v.y);
                // For example, a young of 0.40 m high beside an adult of 0.80 m reports a height
                // ratio of 0.50.
                _report.Add($"YOUNG {young}/{adult}: height {smallHeight:0.000}/{bigHeight:0.000} = {smallHeight / bigHeight:0.00}, length {smallLength:0.000}/{bigLength:0.000} = {smallLength / bigLength:0.00}");
                Remove(small);
                Remove(big);
                // Flushed after each pair, so partial results survive a failure.
                Flush();
                yield return null;
            }
            // Each entry spawns levels 1 to 3 one after another, 4 m apart along x, with the born
            // marker set when one is named.
            foreach (var (prefab, born) in new[] { ("Hen", ""), ("Chicken", ""), ("Boar", ""), ("Boar_piggy", ""), ("Boar", "pr_born"), ("Bjorn", ""), ("Bjorn_cub", ""), ("Bjorn", "br_born"), ("Wolf", ""), ("Wolf_cub", ""), ("Lox", ""), ("Moose", ""), ("Asksvin", "") })
            {
                // A missing prefab is written as a SIZE line that says "missing".
                if (ZNetScene.instance.GetPrefab(prefab) == null)
                {
                    _report.Add("SIZE " + prefab + " missing");
                    continue;
                }
                var lines = new List<string>();
                for (int level = 1; level <= 3; level++)
                {
                    GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Ground(at + new Vector3((level - 2) * 4f, 0, 0)) + Vector3.up * 0.2f, Quaternion.identity);
                    var c = go.GetComponent<Character>();
                    if (born != "") go.GetComponent<ZNetView>().GetZDO().Set(born.GetStableHashCode(), 1, false);
                    if (c.GetComponent<Tameable>() != null) c.SetTamed(true);
                    if (level > 1) c.SetLevel(level);
                    // Three seconds per creature let it settle and apply its star size before it
                    // is read.
                    yield return new WaitForSecondsRealtime(3);
                    LevelEffects le = go.GetComponentInChildren<LevelEffects>(true);
                    // The scale of the level setup for this star. For example, level 3 reads
                    // m_levelSetups[1]. Level 1, or a model without enough setups, reports 1.
                    float setup = le != null && level >= 2 && le.m_levelSetups.Count >= level - 1 ? le.m_levelSetups[level - 2].m_scale : 1;
                    // The box starts at the root position and is replaced by the first renderer's
                    // bounds, so an empty model stays a zero-size box.
                    var box = new Bounds(go.transform.position, Vector3.zero);
                    bool any = false;
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                    {
                        // Disabled renderers and particle systems are left out of the box.
                        if (!r.enabled || r is ParticleSystemRenderer) continue;
                        if (any) box.Encapsulate(r.bounds);
                        else
                        {
                            box = r.bounds;
                            any = true;
                        }
                    }
                    // Each part reads as stars, root scale, LevelEffects scale, setup scale,
                    // height and length.
                    lines.Add(string.Format("{0}★ root {1:0.000} visual {2} setup {3:0.00} height {4:0.00} len {5:0.00}", level - 1, go.transform.localScale.x,
                        le != null ? le.transform.localScale.x.ToString("0.000") : "-", setup, box.size.y, Mathf.Max(box.size.x, box.size.z)));
                    Remove(c);
                    yield return null;
                }
                // One line per prefab, with "+" and the born marker for born rows.
                _report.Add("SIZE " + prefab + (born != "" ? " +" + born : "") + " | " + string.Join(" | ", lines));
                Flush();
            }
        }

        /// <summary>
        /// FeedingTroughs' hen bowl feeds a lucky hen as well as an ordinary one, and the
        /// lucky hen then goes on to CluckFighters.
        /// </summary>
        private IEnumerator StationMeal(Vector3 c)
        {
            // Looks up the feeding station type from the FeedingTroughs mod. Without the mod, the
            // station test is noted and skipped.
            Type stationType = StarbornBreeding.Gameplay.Compat.Find("FeedingTroughs", "FeedingTroughs.Gameplay.FeedingStation");
            if (stationType == null)
            {
                Note("FeedingTroughs not installed, station test skipped");
                yield break;
            }
            // HerdId and Tier are read by reflection from each station component.
            FieldInfo herdField = AccessTools.Field(stationType, "HerdId");
            FieldInfo tierField = AccessTools.Field(stationType, "Tier");
            // The hen bowl is the first prefab whose station has HerdId "hen" and Tier "Small".
            GameObject bowlPrefab = ZNetScene.instance.m_prefabs.FirstOrDefault(pf =>
            {
                if (pf == null) return false;
                Component station = pf.GetComponent(stationType);
                return station != null && (string)herdField.GetValue(station) == "hen" && tierField.GetValue(station).ToString() == "Small";
            });
            if (bowlPrefab == null)
            {
                Check(false, "FeedingTroughs is installed but has no hen bowl");
                yield break;
            }
            Player p = Player.m_localPlayer;
            Vector3 spot = c + new Vector3(-14, 0, 10);
            Stand(p, spot + new Vector3(0, 0, -6));
            yield return new WaitForSecondsRealtime(1);
            // The bowl is placed on the ground 14 m west and 10 m north of the paddock centre,
            // with the player 6 m south of it.
            GameObject bowl = UnityEngine.Object.Instantiate(bowlPrefab, Ground(spot), Quaternion.identity);
            yield return null;
            // A certain single lucky star, so the hen's egg is blessed.
            Set(1, false, "", 2);
            // The mother is removed at once, so only the two test hens can eat at the bowl.
            Born laid = Birth("Hen", 1, spot + new Vector3(3, 0, 3));
            Remove(laid.Parent);
            yield return null;
            yield return null;
            Character chick = null;
            Character lucky = null;
            // The lucky hen comes from the full chain of egg, chick and grown hen. Any break in
            // the chain leaves it null and fails the next check.
            if (laid.Egg != null)
            {
                yield return StartCoroutine(Hatch(laid.Egg, x => chick = x));
                if (chick != null)
                {
                    // Notes whether the chick is tame-able and how many foods it accepts. This is
                    // for reading only and not a check.
                    MonsterAI ai = chick.GetComponent<MonsterAI>();
                    Note(string.Format("a chick: Tameable {0}, eats {1} kinds of food (chicks never eat in the game; they grow up on their own)",
                        chick.GetComponent<Tameable>() != null, ai?.m_consumeItems?.Count ?? 0));
                }
                yield return null;
                lucky = GrowUp(chick);
            }
            Check(lucky != null && lucky.GetLevel() == 2 && Blessing.Of(lucky) == 1, $"lucky hen for the bowl: level {lucky?.GetLevel()} blessing {Blessing.Of(lucky)} (must be 2 and 1)");
            // An ordinary 0-star tame hen, to eat beside the lucky one.
            Character plain = SpawnTame("Hen", spot + new Vector3(-3, 0, 3), 1);
            Interactable trough = bowl.GetComponent(stationType) as Interactable;
            MonsterAI henAI = plain.GetComponent<MonsterAI>();
            Inventory inv = p.GetInventory();
            bool filled = false;
            // The hen's foods are tried in order. The first one the bowl accepts, shown by the
            // count going down, fills the bowl.
            foreach (ItemDrop food in henAI.m_consumeItems)
            {
                // Twenty of the food are added for each try. They stay in the inventory if the
                // bowl rejects them.
                inv.AddItem(food.gameObject.name, 20, 1, 0, 0L, "", false, false);
                string foodName = food.m_itemData.m_shared.m_name;
                ItemDrop.ItemData item = inv.GetItem(foodName, -1, false);
                int had = inv.CountItems(foodName, -1, true);
                // UseItem must return true and the inventory count must drop for the bowl to count
                // as filled.
                if (item != null && trough.UseItem(p, item) && inv.CountItems(foodName, -1, true) < had)
                {
                    Note($"bowl filled with {had - inv.CountItems(foodName, -1, true)} {food.gameObject.name}");
                    filled = true;
                    break;
                }
            }
            Check(filled, "the hen bowl takes hen food");
            // MealsServed is a static counter in the mod's feeding AI, read by reflection. If the
            // field is missing, the count shows as -1.
            FieldInfo served = AccessTools.Field(StarbornBreeding.Gameplay.Compat.Find("FeedingTroughs", "FeedingTroughs.Gameplay.FeedingAI"), "MealsServed");
            // The counter is saved before feeding, so only the meals served here are counted.
            int before = served != null ? (int)served.GetValue(null) : -1;
            List<Character> hens = new[] { plain, lucky }.Where(h => h != null).ToList();
            // A last feeding time of 0 makes both hens hungry at once.
            foreach (Character h in hens) h.m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            Check(hens.All(h => h.GetComponent<Tameable>().IsHungry()), "both hens are hungry");
            // Waits up to 75 s of real time, checking once a second until neither hen is hungry.
            float until = Time.realtimeSinceStartup + 75;
            while (Time.realtimeSinceStartup < until && hens.Any(h => h != null && h.GetComponent<Tameable>().IsHungry()))
                yield return new WaitForSecondsRealtime(1);
            // The difference shows how many meals the bowl served during the wait.
            int meals = served != null ? (int)served.GetValue(null) - before : -1;
            Check(plain != null && !plain.GetComponent<Tameable>().IsHungry(), "the 0-star hen ate at the bowl");
            Check(lucky != null && !lucky.GetComponent<Tameable>().IsHungry(), $"the lucky 1-star hen ate at the bowl too (station meals {meals}, must be 2)");
            // Two meals prove that both hens ate from the bowl rather than from food on the
            // ground.
            Check(meals == 2, $"both meals came from the bowl, not from the ground ({meals})");
            // The fed lucky hen goes on to the fighter test.
            yield return StartCoroutine(Fighter(lucky));
            Remove(plain);
            // The bowl is removed through its network view.
            Remove(bowl.GetComponent<ZNetView>());
        }

        /// <summary>
        /// Counts the result, writes a PASS or FAIL line, and flushes. A crash after any check
        /// therefore still leaves all earlier results in the file.
        /// </summary>
        private void Check(bool ok, string what) { if (ok) _pass++; else _fail++; _report.Add((ok ? "PASS " : "FAIL ") + what); Flush(); }
        /// <summary>
        /// Notes are indented in the report to set them apart from PASS and FAIL lines, and they
        /// also go to the plugin log.
        /// </summary>
        private void Note(string s) { _report.Add("  " + s); StarbornBreedingPlugin.Log.LogInfo("[selftest] " + s); }

        /// <summary>Puts the player on the ground at a spot.</summary>
        private static void Stand(Player p, Vector3 at)
        {
            // The player is placed 0.1 m above the ground height at that spot, and any earlier
            // height is ignored.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            // The rigidbody is moved as well and its velocity cleared, so physics does not carry
            // the player off.
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        /// <summary>
        /// Returns the point moved onto the ground height, keeping x and z.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        /// <summary>
        /// Spawns a tame creature 0.2 m above the ground at a level and facing. A missing prefab
        /// gives a note and null.
        /// </summary>
        private Character SpawnTame(string prefab, Vector3 at, int level, float yaw = 0)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { Note("spawn: missing " + prefab); return null; }
            GameObject go = UnityEngine.Object.Instantiate(pf, Ground(at) + Vector3.up * 0.2f, Quaternion.Euler(0, yaw, 0));
            var c = go.GetComponent<Character>();
            c.SetTamed(true);
            // Level 1 is the prefab's default, so only higher levels are set.
            if (level > 1) c.SetLevel(level);
            // The last feeding is set to the current network time, so the creature starts out fed.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            return c;
        }

        /// <summary>
        /// Destroys the object through its network view. Null components, objects without a view
        /// and views that are no longer valid are ignored.
        /// </summary>
        private static void Remove(Component c)
        {
            if (c == null) return;
            ZNetView z = c.GetComponent<ZNetView>();
            if (z != null && z.IsValid()) z.Destroy();
        }

        // Trees, rocks, pickables, loose items and wild creatures near the paddock would get
        // in the way of the run; they are removed first.
        private void ClearArea(Vector3 c, float r)
        {
            // Counts the objects destroyed, for the note at the end.
            int n = 0;
            foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Invalid views and the player are never touched.
                if (v == null || !v.IsValid() || v.GetComponent<Player>() != null) continue;
                // Only the horizontal distance counts, so height differences on a slope do not
                // matter.
                if (Utils.DistanceXZ(v.transform.position, c) > r) continue;
                // Tamed creatures are spared, so the test's own animals survive a later clear.
                // Wild ones are destroyed along with trees, rocks, pickables and loose items.
                if (v.GetComponent<TreeBase>() || v.GetComponent<TreeLog>() || v.GetComponent<Destructible>() ||
                    v.GetComponent<MineRock>() || v.GetComponent<MineRock5>() || v.GetComponent<Pickable>() || v.GetComponent<ItemDrop>() ||
                    (v.GetComponent<Character>() && !v.GetComponent<Character>().IsTamed()))
                { v.Destroy(); n++; }
            }
            Note("cleared " + n + " objects");
        }

        /// <summary>Level meadow ground for the paddock, well above the water.</summary>
        private Vector3 FlatSpot(Vector3 from)
        {
            // Searches outward from the player for a meadow spot that is at least 2 m above the
            // water and level within 1.6 m out to 18 m around.
            float water = ZoneSystem.instance.m_waterLevel;
            // Rings run from 40 m to 296 m in 8 m steps, with 24 bearings 15° apart on each ring.
            for (float r = 40; r < 300; r += 8)
                for (int i = 0; i < 24; i++)
                {
                    float a = i * Mathf.PI * 2 / 24;
                    Vector3 p = new Vector3(from.x + Mathf.Cos(a) * r, 0, from.z + Mathf.Sin(a) * r);
                    // Non-meadow points are skipped before any height is sampled.
                    if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Meadows) continue;
                    float h = ZoneSystem.instance.GetGroundHeight(p);
                    bool ok = h > water + 2;
                    // Around each candidate, 12 bearings 30° apart are sampled at 6, 12 and 18 m,
                    // giving 36 points in all.
                    for (int j = 0; ok && j < 12; j++)
                    {
                        float qa = j * Mathf.PI / 6;
                        foreach (float d in new[] { 6f, 12f, 18f })
                        {
                            float ph = ZoneSystem.instance.GetGroundHeight(p + new Vector3(Mathf.Cos(qa), 0, Mathf.Sin(qa)) * d);
                            // Each sample must be over 1.5 m above the water and within 1.6 m of
                            // the centre height. The first miss ends the loop early through ok.
                            ok &= ph > water + 1.5f && Mathf.Abs(ph - h) < 1.6f;
                        }
                    }
                    // The returned point is at the ground height of the centre.
                    if (ok) return new Vector3(p.x, h, p.z);
                }
            Note("no flat spot found");
            // If nothing is found, the point 40 m east of the start is used, at the start's own
            // height.
            return from + new Vector3(40, 0, 0);
        }

        /// <summary>A camera pose looking at a spot from a bearing, a distance and a height.</summary>
        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // For example, bearing 180, distance 6 and height 1.9 put the camera 6 m south and 1.9
            // m above the target.
            Vector3 at = target + Quaternion.Euler(0, bearing, 0) * Vector3.forward * dist + Vector3.up * height;
            // The rotation looks from the camera position straight at the target.
            return new Pose(at, Quaternion.LookRotation(target - at));
        }

        /// <summary>
        /// A screenshot from the main camera at a pose. The HUD is shown only when asked for;
        /// without it the player's body is hidden too, so it does not stand in the picture.
        /// </summary>
        private IEnumerator MainShot(string name, Pose pose, float fov = 45, bool hud = false)
        {
            Camera main = Utils.GetMainCamera();
            GameCamera gc = GameCamera.instance;
            if (main == null) { Note("mainshot: no camera"); yield break; }
            // The game camera is switched off so that it does not move the main camera away from
            // the set pose.
            if (gc != null) gc.enabled = false;
            // The HUD is hidden unless asked for. The player's body is hidden in the same case.
            if (Hud.instance != null) Hud.instance.m_userHidden = !hud;
            GameObject body = !hud && Player.m_localPlayer != null ? Player.m_localPlayer.m_visual : null;
            if (body != null) body.SetActive(false);
            // The main camera is posed directly, and its field of view is set after saving the old
            // one.
            main.transform.SetPositionAndRotation(pose.position, pose.rotation);
            float old = main.fieldOfView;
            main.fieldOfView = fov;
            // Two frames and the end of a third let the new pose render before the capture.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            // The file is written as the shot's name plus .png in the report folder.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_out, name + ".png"));
            // Two more frames pass before anything is restored, so the capture still sees the set
            // pose.
            yield return null;
            yield return null;
            // Field of view, body, game camera and HUD are restored, with the HUD shown again
            // either way.
            main.fieldOfView = old;
            if (body != null) body.SetActive(true);
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        /// <summary>
        /// A screenshot of what the player looks at: the player keeps looking at the spot
        /// for a while, so the game's own hover box is shown when the picture is taken.
        /// </summary>
        private IEnumerator HudShot(string name, Player p, Vector3 lookAt, float seconds = 1.2f)
        {
            // For the given number of real seconds, the player's look is turned towards the spot
            // each frame, so the game finds the hover object there and shows its box.
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
            {
                Camera cam = Utils.GetMainCamera();
                // The direction is taken from the camera when there is one, else from the player's
                // eye.
                Vector3 eye = cam != null ? cam.transform.position : p.m_eye.position;
                Vector3 dir = (lookAt - eye).normalized;
                p.SetLookDir(dir);
                // The pitch is the negative arcsine of the direction's height. For example, a
                // dir.y of -0.5 gives a pitch of 30.
                p.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
                // The eye is rotated at once, so the hover raycast uses the new direction in the
                // same frame.
                p.UpdateEyeRotation();
                yield return null;
            }
            // The capture is taken at the end of a frame, after the hover box has been drawn.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        // Hover texts and tooltips carry markup and line breaks; the report keeps them on
        // one line and without tags.
        private static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');
        /// <summary>
        /// Line breaks are turned into "|" first, and then anything between angle brackets is
        /// dropped. Null becomes "null".
        /// </summary>
        private static string Plain(string s) => s == null ? "null" : Regex.Replace(Flat(s), "<[^>]+>", "");

        /// <summary>
        /// Returns the nearest component of the type that is new since the snapshot, lies within r
        /// of the point, and passes the filter. It returns null when none does.
        /// </summary>
        private static T Newest<T>(Vector3 near, float r, Func<T, bool> where, HashSet<T> before) where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(x => x != null && !before.Contains(x) && Vector3.Distance(x.transform.position, near) < r && where(x))
                .OrderBy(x => Vector3.Distance(x.transform.position, near)).FirstOrDefault();

    }
}
