using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using StarbornBreeding.Core;

namespace StarbornBreeding.Gameplay;

// How big a starred creature is: its model is sized from its level, its growth and its prefab's own scale.
// When the model is the body itself, the size the game gives it for the world settings is kept on top.
public static class StarSizes
{
    // How far a young one is along toward adult size when no figure is known for its prefab.
    private const float DefaultYoungToAdult = 0.5f;

    static readonly Dictionary<string, float> YoungToAdult = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
    {
        { "Chicken",            0.55f },
        { "Wolf_cub",           0.5f  },
        { "Boar_piggy",         0.47f },
        { "Bjorn_cub",          0.4f  },
        { "Lox_Calf",           0.4f  },
        { "Moose_calf",         0.7f  },
        { "Asksvin_hatchling",  0.3f  },
    };

    // The model to size: the LevelEffects object, else the Visual child; null when there is nothing to size.
    static Transform ModelOf(Character c, out LevelEffects le)
    {
        // Inactive children are searched too.
        le = c.GetComponentInChildren<LevelEffects>(true);
        if (le != null) return le.transform;
        var tv = c.transform.Find("Visual");
        if (tv != null) return tv;
        // A body built from a root prefab has no separate model to show it, so its own scale is the whole
        // answer.
        return c.GetComponent<Growup>() != null ? c.transform : null;
    }

    static readonly Dictionary<string, float> BaseScales = new Dictionary<string, float>();

    // What the creature's prefab sized this model with, cached per prefab and model path.
    static float BaseOf(Character c, Transform model)
    {
        string name = Utils.GetPrefabName(c.gameObject);
        string part = PathFrom(c.transform, model);
        string key = name + "|" + part;
        if (BaseScales.TryGetValue(key, out float cached)) return cached;

        float b = 1f;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        var src = prefab == null ? null : (part.Length > 0 ? prefab.transform.Find(part) : prefab.transform);
        // Only x is read; the size is later set equally on all three axes.
        if (src != null) b = src.localScale.x;
        else if (part.Length == 0) b = model.localScale.x;

        // Fallback values are cached as well, so the first read for a key holds from then on.
        BaseScales[key] = b;
        return b;
    }

    static string PathFrom(Transform root, Transform t)
    {
        // Names run from just below the root joined by "/", the form Transform.Find takes; the
        // root itself gives an empty path.
        if (t == root) return "";
        var parts = new List<string>();
        for (var w = t; w != null && w != root; w = w.parent) parts.Add(w.name);
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    // Tameable, breeding or growing: an animal rather than any other creature.
    static bool IsAnimal(Character c)
    {
        return c.GetComponent<Tameable>() != null || c.GetComponent<Procreation>() != null || c.GetComponent<Growup>() != null;
    }

    internal static void Apply(Character c)
    {
        if (c == null || c.IsPlayer()) return;

        var model = ModelOf(c, out var le);
        if (model == null) return;

        // The game counts the first level as 1; the stars above it are what is sized here.
        int level = c.GetLevel();
        // Level 1 gives 0 stars and level 3 gives 2; anything below 1 also gives 0.
        int stars = Math.Max(0, level - 1);
        bool animal = IsAnimal(c);
        bool main = model == c.transform;

        // An unstarred creature still goes on when its LevelEffects sizes a child.
        if (stars == 0 && (le == null || main)) return;

        float baseScale = BaseOf(c, model);
        string prefabName = Utils.GetPrefabName(c.gameObject);
        float current;

        // Growing animals always take the young formula; a prefab missing from YoungToAdult counts
        // as halfway to adult size.
        if (animal && c.GetComponent<Growup>() != null)
        {
            // No scale table, but a growth line.
            float young = YoungToAdult.TryGetValue(prefabName, out float ta) ? ta : DefaultYoungToAdult;
            current = StarSize.Young(baseScale, young, stars, Cfg.YoungCatchUp.Value);
        }
        else
        {
            int tableLength = le != null && le.m_levelSetups != null ? le.m_levelSetups.Count : 0;
            // True only when the table has an entry for this star: 2 stars need at least 2
            // entries.
            bool hasLevel = le != null && stars > 0 && tableLength >= stars;
            bool resize = Cfg.FixStarSizes.Value;
            // With resizing off, only animals are sized further.
            if (!resize && !animal) return;

            float growth = animal ? Cfg.GrowthFor(prefabName) : 1f;
            float minStep = animal ? Cfg.MinStarStep.Value : 0f;

            // Past the end of the level table: carry on from its last two steps.
            if (le != null && stars > 0 && !hasLevel)
            {
                // Past the table only animals with resizing on are extended; all others keep the
                // game's size.
                if (!animal || !resize) return;
                float last = tableLength > 0 ? StarSize.Relative(le.m_levelSetups[tableLength - 1].m_scale, baseScale) : 1f;
                float previous = tableLength > 1 ? StarSize.Relative(le.m_levelSetups[tableLength - 2].m_scale, baseScale) : 1f;
                // stars - tableLength is the number of stars past the table: a 2-entry table at
                // 4 stars gives 2. A missing entry counts as 1.
                float beyond = StarSize.Beyond(last, previous, stars - tableLength, minStep);
                current = baseScale * StarSize.Grown(beyond, stars, growth, minStep);
            }
            else
            {
                // Entries start at the first star: level 3 has 2 stars and reads index 1, which
                // lies inside the table because hasLevel holds.
                current = StarSize.Adult(
                    hasLevel ? le.m_levelSetups[level - 2].m_scale : 1f,
                    baseScale, stars, growth, minStep,
                    resize || !hasLevel);
            }
        }

        // The body itself is the model: keep the size the game gives it for the world settings.
        if (main)
            current *= WorldSize(c);

        // Within 0.0005 the scale is left untouched, so repeated calls don't rewrite it: 1.2
        // against 1.2003 stays as it is.
        if (Mathf.Abs(model.localScale.x - current) > 0.0005f)
            model.localScale = Vector3.one * current;
    }

    // The size the game gives a body for the enemy size setting and the world level.
    internal static float WorldSize(Character c)
    {
        float f = 1f;
        // The enemy size setting is not applied indoors.
        if (Game.m_enemySpeedSize != 1 && !c.InInterior()) f *= Game.m_enemySpeedSize;
        // Each world level adds one multiplier: level 2 gives 1 + 2 × multiplier.
        if (Game.m_worldLevel > 0 && Game.instance != null) f *= 1 + Game.m_worldLevel * Game.instance.m_worldLevelEnemyMoveSpeedMultiplier;
        return f;
    }

    internal static void Refresh()
    {
        // A failure on one character is logged and the rest are still sized.
        foreach (var c in Character.GetAllCharacters())
            if (c != null) try { Apply(c); } catch (Exception ex) { StarbornBreedingPlugin.Log.LogWarning("Star size: " + ex.Message); }
    }

    [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
    static class AfterTheGame
    {
        static void Postfix(LevelEffects __instance)
        {
            // A LevelEffects with no Character above it gives null, which Apply ignores.
            try { Apply(__instance.GetComponentInParent<Character>()); }
            catch (Exception ex) { StarbornBreedingPlugin.Log.LogWarning("Star size: " + ex.Message); }
        }
    }

    // A body without LevelEffects is never reached through SetupLevelVisualization; size it when it spawns
    // and when its level changes.
    [HarmonyPatch(typeof(Character), "Start")]
    static class OnSpawn
    {
        static void Postfix(Character __instance)
        {
            // Bodies with LevelEffects are sized after SetupLevelVisualization, so they are
            // skipped here.
            if (__instance.GetComponentInChildren<LevelEffects>(true) != null) return;
            try { Apply(__instance); } catch (Exception ex) { StarbornBreedingPlugin.Log.LogWarning("Star size: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "SetLevel")]
    static class OnLevel
    {
        static void Postfix(Character __instance)
        {
            // Skipped for the same reason as on spawn.
            if (__instance.GetComponentInChildren<LevelEffects>(true) != null) return;
            try { Apply(__instance); } catch (Exception ex) { StarbornBreedingPlugin.Log.LogWarning("Star size: " + ex.Message); }
        }
    }
}
