using System;
using HarmonyLib;
using UnityEngine;

namespace StarbornBreeding.Gameplay;

// Eggs of different stars never share a stack, neither in a slot nor on the ground, so each keeps its own star.
public static class EggStacks
{
    // The item currently being added to an inventory, so the stack search can compare stars with it.
    [ThreadStatic] static ItemDrop.ItemData _adding;

    static bool SameBlessing(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return Blessing.Of(a) == Blessing.Of(b);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType")]
    static class SlotStacking
    {
        static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            // This only narrows the game's answer: items it calls the same stay apart when their
            // stars differ, and nothing else is made to match.
            if (__result && !SameBlessing(__instance, other)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
    static class AddAnywhere
    {
        // Set before the add so the stack search run inside it can compare stars with this item.
        static void Prefix(ItemDrop.ItemData item) { _adding = item; }

        static Exception Finalizer(Exception __exception)
        {
            // Cleared even when the add throws, so a stale item never steers a later search; the
            // exception is passed on unchanged.
            _adding = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    static class AddAtSlot
    {
        static void Prefix(ItemDrop.ItemData item) { _adding = item; }

        static Exception Finalizer(Exception __exception)
        {
            _adding = null;
            return __exception;
        }
    }

    // A free stack of another star is no stack for this egg: look for one of its own star instead.
    [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
    static class PickupStacking
    {
        static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            var adding = _adding;
            // Outside an add, or when the game's pick already has the right star, the game's
            // answer stands.
            if (adding == null || __result == null || SameBlessing(__result, adding)) return;

            // If nothing below matches, null leaves the game to start a new stack.
            __result = null;
            foreach (var d in __instance.m_inventory)
            {
                if (d.m_shared.m_name == name && d.m_quality == quality && d.m_stack < d.m_shared.m_maxStackSize
                    && d.m_worldLevel == worldLevel && SameBlessing(d, adding))
                {
                    __result = d;
                    return;
                }
            }
        }
    }

    // An egg on the ground does not merge when an egg of the same kind but another star lies nearby.
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    static class GroundStacking
    {
        static bool Prefix(ItemDrop __instance)
        {
            if (__instance.GetComponent<EggGrow>() == null) return true;

            int star = Blessing.Of(__instance.m_itemData);
            foreach (var col in Physics.OverlapSphere(__instance.transform.position, 4f, LayerMask.GetMask("item")))
            {
                var other = col.attachedRigidbody ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (other == null || other == __instance) continue;
                if (other.m_itemData.m_shared.m_name != __instance.m_itemData.m_shared.m_name) continue;
                // One nearby egg of another star stops this egg merging at all, even when
                // same-star eggs are also in range.
                if (Blessing.Of(other.m_itemData) != star) return false;
            }
            return true;
        }
    }
}
