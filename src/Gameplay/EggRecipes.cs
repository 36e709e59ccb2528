using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StarbornBreeding.Gameplay;

// With an egg in the recipe, crafting looks at each ingredient one slot at a time: a starred egg can only
// pay for what its own star is worth. It reads like a limitation. Change the meaning instead — a starred egg
// is an egg, however starred — and count them together. Nothing new is used, nothing disappears, and each one
// still keeps the star it was laid at. The UI that asks the same question (is there enough, what shows red)
// then agrees with the craft, because it works off the same recipe.
public static class EggRecipes
{
    static bool IsEgg(Piece.Requirement r)
    {
        return r.m_resItem != null && r.m_resItem.GetComponent<EggGrow>() != null;
    }

    static bool HasEgg(Recipe recipe)
    {
        if (recipe?.m_resources == null) return false;
        foreach (var q in recipe.m_resources)
            if (IsEgg(q)) return true;
        return false;
    }

    // Eggs are counted across every quality, so eggs split over several stacks still add up.
    // Egg names are unique, so a count that ignores quality counts exactly the same eggs.
    static bool Recount(Player p, Recipe recipe, int qualityLevel, int amount)
    {
        var station = p.GetCurrentCraftingStation();
        var inv = p.GetInventory();
        bool any = recipe.m_requireOnlyOneIngredient;

        foreach (var r in recipe.m_resources)
        {
            // At a station only requirements carrying that station's upgrader flag count; with no
            // station, upgrader requirements are skipped.
            if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
            if (station == null && r.m_upgraderResource) continue;
            if (!r.m_resItem) continue;

            string name = r.m_resItem.m_itemData.m_shared.m_name;
            // The per-craft amount times the number of crafts: 2 eggs at this quality, crafting 3,
            // needs 6.
            int need = r.GetAmount(qualityLevel) * amount;

            int have = 0;
            if (IsEgg(r))
            {
                have = inv.CountItems(name);
            }
            else
            {
                // Whichever quality of this one is carried decides how much of it is here.
                // The counts are not summed: 3 carried at quality 1 and 2 at quality 2 gives 3,
                // not 5.
                for (int q = 1; q <= r.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
                    have = Math.Max(have, inv.CountItems(name, q));
            }

            // With only one ingredient required, the first that suffices settles it; otherwise the
            // first that falls short does.
            if (any) { if (have >= need) return true; }
            else if (have < need) return false;
        }

        // Reaching here means none sufficed, or all did; an empty list gives false with only one
        // ingredient required and true otherwise.
        return !any;
    }

    static readonly HashSet<string> EggNames = new HashSet<string>();
    static ObjectDB _db;

    static bool IsEggName(string name)
    {
        if (ObjectDB.instance == null || string.IsNullOrEmpty(name)) return false;
        // Rebuilt whenever ObjectDB.instance is a different object, so names from an earlier
        // database never linger.
        if (_db != ObjectDB.instance)
        {
            _db = ObjectDB.instance;
            EggNames.Clear();
            foreach (var go in _db.m_items)
                if (go != null && go.GetComponent<EggGrow>() != null)
                {
                    var d = go.GetComponent<ItemDrop>();
                    if (d != null) EggNames.Add(d.m_itemData.m_shared.m_name);
                }
        }
        return EggNames.Contains(name);
    }

    // When the game finds a recipe with an egg unaffordable, count again with all eggs together.
    [HarmonyPatch(typeof(Player), "HaveRequirementItems", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    static class CountAllEggs
    {
        static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Only a refusal is rechecked, so a craft the game allows is never refused, and
            // discovery checks stay as the game decides. On an exception the refusal stands.
            if (__result || discover || !HasEgg(piece)) return;
            try { __result = Recount(__instance, piece, qualityLevel, amount); }
            catch (Exception ex) { StarbornBreedingPlugin.Log.LogWarning("Egg recipe: " + ex.Message); }
        }
    }

    // The recipe never names a star, so spend the ordinary eggs first — the starred eggs stay useful in the
    // work they were bought for — and the most advanced last.
    // Only the removal that ignores quality, so anything else spending an egg resource is left exactly as it is.
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    static class OrdinaryEggsFirst
    {
        static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            // A removal asking for one quality, a name that is not an egg, or an amount of zero or
            // less runs the game's own code.
            if (itemQuality >= 0 || amount <= 0 || !IsEggName(name)) return true;
            var ours = new List<ItemDrop.ItemData>();
            foreach (var d in __instance.m_inventory)
                if (d.m_shared.m_name == name && (!worldLevelBased || d.m_worldLevel >= Game.m_worldLevel))
                    ours.Add(d);

            // Eggs with equal stars go lower quality first.
            ours.Sort((a, b) => {
                int c = Blessing.Of(a).CompareTo(Blessing.Of(b));
                return c != 0 ? c : a.m_quality.CompareTo(b.m_quality);
            });

            foreach (var d in ours)
            {
                // When fewer are carried than asked, every matching egg is taken and the rest of
                // the amount is dropped.
                int took = Math.Min(d.m_stack, amount);
                d.m_stack -= took;
                amount -= took;
                if (amount <= 0) break;
            }

            __instance.m_inventory.RemoveAll(x => x.m_stack <= 0);
            __instance.Changed();
            // Skipping the game's removal keeps the eggs from being taken twice.
            return false;
        }
    }
}
