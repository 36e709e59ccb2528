/*
 * Records and shows the stars an animal gained at birth. Mark writes the count to a creature's ZDO
 * or an egg's custom data, and Of reads it back, giving 0 for none. When a creature grows up or an
 * egg hatches, the prefixes store the mark in _carry. CarryTo, called from the SetLevel prefix in
 * BirthLuck, then writes it onto the new creature, and the finalizers reset it. Hover texts and
 * item tooltips get a coloured line.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace StarbornBreeding.Gameplay
{
    // Stores how many stars were gained at birth: on the creature's ZDO and in the egg's custom data.
    public static class Blessing
    {
        public const string ItemKey = "zap.starbornbreeding.luck";
        /// <summary>
        /// A stable hash, so every peer resolves the same ZDO key.
        /// </summary>
        public static readonly int ZdoKey = StringExtensionMethods.GetStableHashCode("sb_luck");
        private const string Color = "#F2C94C";

        // While a creature grows up or an egg hatches, its mark is carried to the creature
        // that takes its place.
        private static int _carry;
        /// <summary>
        /// The creature the carry came from, so its own SetLevel during grow-up is not treated as
        /// the target. It is null for eggs.
        /// </summary>
        private static Character _carrySource;

        public static void Mark(Character c, int stars)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // Zero or negative counts are never written, so an existing mark is never cleared
            // here.
            if (zdo != null && stars > 0) zdo.Set(ZdoKey, stars);
        }

        public static void Mark(ItemDrop.ItemData item, int stars)
        {
            // Stored as an invariant-culture string, and Of parses it back the same way.
            if (item != null && stars > 0) item.m_customData[ItemKey] = stars.ToString(CultureInfo.InvariantCulture);
        }

        public static int Of(Character c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetInt(ZdoKey, 0);
        }

        public static int Of(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(ItemKey, out string s) &&
                   int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
        }

        public static void CarryTo(Character c)
        {
            // While a carry is active, any non-player character other than the source is marked,
            // for example the grown animal a cub turns into.
            if (_carry > 0 && c != _carrySource && !c.IsPlayer()) Mark(c, _carry);
        }

        internal static void BeginCarry(Character source)
        {
            int stars = Of(source);
            // An unmarked source starts no carry, so _carry stays 0 and CarryTo does nothing.
            if (stars <= 0) return;
            _carry = stars;
            _carrySource = source;
        }

        internal static void EndCarry()
        {
            _carry = 0;
            _carrySource = null;
        }

        public static string Line(int stars)
        {
            string key = "sb_blessed_" + (stars <= 2 ? stars.ToString() : "n");
            return "<color=" + Color + ">" + Lang.T(key, stars) + "</color>";
        }

        private static string WithLine(string text, int stars)
        {
            if (stars <= 0 || string.IsNullOrEmpty(text) || !Cfg.ShowBlessing.Value) return text;
            int cut = text.IndexOf('\n');
            // The line goes right after the first line, so Wolf, newline, ( Tame ) becomes Wolf,
            // the line, then ( Tame ). Text without a newline gets the line appended below.
            return cut < 0 ? text + "\n" + Line(stars) : text.Substring(0, cut + 1) + Line(stars) + text.Substring(cut);
        }

        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static class KeepWhenGrowingUp
        {
            private static void Prefix(Growup __instance)
            {
                BeginCarry(__instance.GetComponent<Character>());
            }

            // Through a finalizer the carry also ends when the update throws.
            private static System.Exception Finalizer(System.Exception __exception)
            {
                EndCarry();
                // The original exception, if any, is returned unchanged so it still propagates.
                return __exception;
            }
        }

        // A hatching egg carries its mark to the creature that hatches from it.
        [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
        private static class KeepWhenHatching
        {
            private static void Prefix(EggGrow __instance)
            {
                // Prefers the EggGrow's item reference and falls back to the ItemDrop on the same
                // object.
                int stars = Of(__instance.m_item != null ? __instance.m_item.m_itemData
                                                         : __instance.GetComponent<ItemDrop>()?.m_itemData);
                if (stars <= 0) return;
                _carry = stars;
                // The source is an egg, not a character, so no creature is excluded from receiving
                // the mark.
                _carrySource = null;
            }

            private static System.Exception Finalizer(System.Exception __exception)
            {
                EndCarry();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class TameHover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                try { __result = WithLine(__result, Of(__instance.m_character)); }
                catch (System.Exception e) { StarbornBreedingPlugin.Log.LogWarning("Hover: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GetHoverText))]
        private static class EggHover
        {
            private static void Postfix(EggGrow __instance, ref string __result)
            {
                try { __result = WithLine(__result, Of(__instance.m_item?.m_itemData)); }
                catch (System.Exception e) { StarbornBreedingPlugin.Log.LogWarning("Hover: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                      new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
                                          typeof(float), typeof(int), typeof(bool) })]
        private static class EggTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                int stars = Of(item);
                if (stars <= 0 || !Cfg.ShowBlessing.Value) return;
                // Unlike the hover texts, the tooltip gets the line at its very top.
                __result = Line(stars) + "\n" + __result;
            }
        }
    }
}
