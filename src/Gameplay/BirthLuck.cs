/*
 * Gives a tame animal's newborn extra stars on a lucky roll. A prefix on Procreation.Procreate
 * rolls the luck and leaves a pending record in _birth. While the original method runs, the
 * prefixes on Character.SetLevel and ItemDrop.SetQuality raise the first qualifying offspring to
 * the target level and mark it. The finalizer then clears the record, logs the result and
 * broadcasts it. _birth is therefore set only during one Procreate call, and SetLevel calls
 * outside it fall through to the grow-up carry in Blessing.
 */
using HarmonyLib;
using StarbornBreeding.Core;
using UnityEngine;

namespace StarbornBreeding.Gameplay
{
    // The roll happens where the parent's ZDO is owned; the newborn (or its egg) is lifted
    // while Procreate sets its level, and a lucky birth is announced afterwards.
    public static class BirthLuck
    {
        /// <summary>
        /// Session counters: Rolls counts only births that were actually rolled, and Lucky counts
        /// those whose newborn was lifted.
        /// </summary>
        public static int Rolls;
        public static int Lucky;
        public static GameObject LastLucky;
        private static Birth _birth;

        private sealed class Birth
        {
            public Character Parent;
            public string ParentName;
            public int BaseLevel;
            public int Target;
            public int OneIn;
            public GameObject Newborn;
            public int Gained;
            public bool Egg;
        }

        // Runs as a prefix of Procreate, before any offspring exists.
        private static void Begin(Procreation proc)
        {
            _birth = null;
            // If the owner, tame, pregnancy or due checks fail, _birth stays null and Procreate
            // runs untouched.
            if (proc == null || proc.m_nview == null || !proc.m_nview.IsValid() || !proc.m_nview.IsOwner()) return;
            if (proc.m_tameable == null || !proc.m_tameable.IsTamed() || ZNet.instance == null) return;
            if (!proc.IsPregnant() || !proc.IsDue()) return;

            // Without a Character, the parent's level falls back to the minimum offspring level.
            int parentLevel = proc.m_character ? proc.m_character.GetLevel() : proc.m_minOffspringLevel;
            int baseLevel = Luck.VanillaLevel(parentLevel, proc.m_minOffspringLevel);
            string parent = Utils.GetPrefabName(proc.m_nview.gameObject);
            string child = proc.m_offspring ? Utils.GetPrefabName(proc.m_offspring) : "";
            int oneIn = Luck.OneInFor(Cfg.Table, parent, child, Cfg.ChanceOneIn.Value);
            // Room is the headroom left under MaxStars. A parent whose young would already reach
            // the cap gets no roll, and neither does an animal whose chance resolves to 0.
            int room = Luck.Room(baseLevel, Cfg.MaxStars.Value);
            if (oneIn <= 0 || room <= 0) return;

            Rolls++;
            // Random.value is passed as a callback so ExtraStars can draw again when LuckCanRepeat
            // allows another try.
            int extra = Luck.ExtraStars(oneIn, Cfg.LuckCanRepeat.Value, room, () => UnityEngine.Random.value);
            if (extra <= 0) return;
            _birth = new Birth { Parent = proc.m_character, ParentName = parent,
                                 BaseLevel = baseLevel, Target = baseLevel + extra, OneIn = oneIn };
        }

        private static void End()
        {
            Birth b = _birth;
            // Cleared before anything else, so a failure below never leaves a stale record for a
            // later SetLevel.
            _birth = null;
            // A null record or newborn means no roll succeeded or no offspring was lifted.
            if (b?.Newborn == null) return;
            Lucky++;
            LastLucky = b.Newborn;
            string name = b.Egg
                ? b.Newborn.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name
                : b.Newborn.GetComponent<Character>()?.m_name;
            StarbornBreedingPlugin.Log.LogInfo(
                $"Lucky birth: {b.ParentName} level {b.BaseLevel} had {Utils.GetPrefabName(b.Newborn)} at level {b.Target} " +
                $"(+{b.Gained}, 1 in {b.OneIn}; {Lucky} of {Rolls} births this session)");
            // Levels count from 1, so stars are the level minus one. Base level 1 with one extra
            // star gives Target 2 and a one-star message.
            Announce.Send(b.Newborn.transform.position, name ?? "", b.Target - 1, b.Gained, b.Egg);
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class RollWhenDue
        {
            private static void Prefix(Procreation __instance)
            {
                try { Begin(__instance); }
                catch (System.Exception e)
                {
                    _birth = null;
                    StarbornBreedingPlugin.Log.LogWarning("Birth roll failed: " + e.Message);
                }
            }

            // Through a finalizer the bookkeeping also runs when the vanilla birth throws.
            private static System.Exception Finalizer(System.Exception __exception)
            {
                try { End(); }
                catch (System.Exception e)
                {
                    StarbornBreedingPlugin.Log.LogWarning("Lucky birth: " + e.Message);
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        private static class LiftNewborn
        {
            private static void Prefix(Character __instance, ref int level)
            {
                Birth b = _birth;
                // The parent and players are never lifted. While a birth is pending, the first
                // other character leveled becomes the newborn.
                if (b != null && __instance != b.Parent && !__instance.IsPlayer())
                {
                    if (b.Newborn != null && b.Newborn != __instance.gameObject) return;
                    // This only raises the level. An offspring already at or above the target
                    // keeps its level, and the birth does not count as lucky. Example: base 1 and
                    // target 3 give Gained 2 and level 3.
                    if (level >= 1 && level < b.Target)
                    {
                        b.Gained = b.Target - b.BaseLevel;
                        level = b.Target;
                        b.Newborn = __instance.gameObject;
                        b.Egg = false;
                        Blessing.Mark(__instance, b.Gained);
                    }
                    return;
                }
                // Outside a pending birth, the call may belong to a growing or hatching creature,
                // which receives any carried mark.
                Blessing.CarryTo(__instance);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SetQuality))]
        private static class LiftEgg
        {
            private static void Prefix(ItemDrop __instance, ref int quality)
            {
                Birth b = _birth;
                if (b == null || quality < 1 || quality >= b.Target) return;
                // Only items with EggGrow count as eggs, so other items that get a quality during
                // Procreate keep theirs.
                if (__instance.GetComponent<EggGrow>() == null) return;
                if (b.Newborn != null && b.Newborn != __instance.gameObject) return;
                b.Gained = b.Target - b.BaseLevel;
                quality = b.Target;
                b.Newborn = __instance.gameObject;
                b.Egg = true;
                Blessing.Mark(__instance.m_itemData, b.Gained);
            }
        }
    }
}
