// Stand-in for the game's creatures (not the game): levels, taming, births, growing up and hatching.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_speed, m_walkSpeed, m_runSpeed, m_turnSpeed, m_runTurnSpeed;
    public ZNetView m_nview;
    public Rigidbody m_body;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
    }

    private void Start() { }

    private void OnDestroy() { s_characters.Remove(this); }

    public virtual bool IsPlayer() => false;
    /// <summary>
    /// Always false in this stub; the game returns true when the character is inside a dungeon
    /// interior.
    /// </summary>
    public bool InInterior() => false;

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public void SetLevel(int level)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Only the stored level and its look change here; the game also recomputes the character's
        // maximum health for the new level.
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        LevelEffects effects = GetComponentInChildren<LevelEffects>(true);
        if (effects != null) effects.SetupLevelVisualization(level);
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public EffectList m_skillLevelupEffects = new EffectList();
    public GameObject m_visual;
    public Transform m_eye;
    public float m_lookPitch;
    public CraftingStation m_currentStation;
    private Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public override bool IsPlayer() => true;
    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // Each requirement is met by the largest count held at one single quality.
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        CraftingStation station = GetCurrentCraftingStation();
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
            if (station == null && r.m_upgraderResource) continue;
            if (r.m_resItem == null) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            int have = 0;
            for (int q = 1; q <= r.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
                have = Math.Max(have, m_inventory.CountItems(name, q));
            bool enough = have >= r.GetAmount(qualityLevel) * amount;
            if (piece.m_requireOnlyOneIngredient) { if (enough) return true; }
            else if (!enough) return false;
        }
        return !piece.m_requireOnlyOneIngredient;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
        {
            if (r.m_resItem == null) continue;
            int amount = r.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    // Camera, god mode and the hover belong to the real game's player controller.
    public void SetGodMode(bool godMode) { }
    public GameObject GetHoverObject() => null;
    public void SetLookDir(Vector3 dir) { }
    public void UpdateEyeRotation() { }
    public bool IsTeleporting() => false;
}

public class BaseAI : MonoBehaviour { }

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 600f;
    public Character m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        var fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    // The creature's name, then its state on the next line.
    public string GetHoverText()
    {
        string state = !IsTamed() ? "(Wild)" : IsHungry() ? "(Hungry)" : "(Happy)";
        return Localization.instance.Localize(m_character.m_name) + "\n" + state;
    }
}

public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public GameObject m_noPartnerOffspring;
    public GameObject m_seperatePartner;
    public int m_minOffspringLevel;
    public int m_requiredLovePoints = 4;
    public float m_pregnancyDuration = 60f;
    public float m_pregnancyChance = 0.5f;
    public int m_maxCreatures = 4;
    public ZNetView m_nview;
    public Tameable m_tameable;
    public Character m_character;

    /// <summary>
    /// Awake schedules nothing here, so Procreate runs only when something calls it; in the game it
    /// repeats on an interval.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
        m_character = GetComponent<Character>();
    }

    public bool IsPregnant() => m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    public bool IsDue()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant);
        return start != 0L && (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > m_pregnancyDuration;
    }

    // A due pregnancy ends in a young beside the parent, at the parent's level or the minimum.
    public void Procreate()
    {
        // This stub only ends a due pregnancy; unlike the game, it never starts one from love
        // points, a partner, m_pregnancyChance and m_maxCreatures.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsPregnant() || !IsDue()) return;
        m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
        int level = Mathf.Max(m_minOffspringLevel, m_character != null ? m_character.GetLevel() : m_minOffspringLevel);
        GameObject young = Instantiate(m_offspring, transform.position - transform.forward * 1.5f, transform.rotation);
        Character c = young.GetComponent<Character>();
        if (c != null)
        {
            c.SetTamed(true);
            c.SetLevel(level);
        }
        else
        {
            ItemDrop item = young.GetComponent<ItemDrop>();
            if (item != null) item.SetQuality(level);
        }
    }
}

// Puts the grown creature in place of the one that grew up or hatched.
internal static class Grow
{
    public static void Replace(GameObject grownPrefab, Transform at, bool tamed, int level)
    {
        Character grown = UnityEngine.Object.Instantiate(grownPrefab, at.position, at.rotation).GetComponent<Character>();
        if (tamed) grown.SetTamed(true);
        grown.SetLevel(level);
    }
}

public class Growup : MonoBehaviour
{
    [Serializable]
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs;
    public BaseAI m_baseAI;
    private ZNetView m_nview;
    private DateTime m_spawned;

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        // Growth is timed from Start here, so a reload restarts it; the game counts from the spawn
        // time BaseAI keeps.
        m_spawned = ZNet.instance.GetTime();
    }

    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if ((ZNet.instance.GetTime() - m_spawned).TotalSeconds <= m_growTime) return;
        Character young = GetComponent<Character>();
        // m_altGrownPrefabs is ignored here; the game picks the grown prefab from that list by
        // weight when it has entries.
        Grow.Replace(m_grownPrefab, transform, young.IsTamed(), young.GetLevel());
        m_nview.Destroy();
    }
}

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public bool m_requireNearbyFire;
    public bool m_requireUnderRoof;
    public ItemDrop m_item;
    public ZNetView m_nview;
    private DateTime m_spawned;

    private void Awake()
    {
        m_item = GetComponent<ItemDrop>();
        m_nview = GetComponent<ZNetView>();
        m_spawned = ZNet.instance.GetTime();
    }

    // The stand-in's world has neither fire nor roof, so an egg that needs one does not grow.
    private bool CanGrow() => !m_requireNearbyFire && !m_requireUnderRoof;

    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !CanGrow()) return;
        if ((ZNet.instance.GetTime() - m_spawned).TotalSeconds < m_growTime) return;
        Grow.Replace(m_grownPrefab, transform, m_tamed, m_item.m_itemData.m_quality);
        m_nview.Destroy();
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_item.m_itemData.m_shared.m_name) + "\n" + (CanGrow() ? "(Warm)" : "(Cold)");
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    // The game gives the model the fixed scale of its level's setup.
    public void SetupLevelVisualization(int level)
    {
        if (level >= 2 && level - 2 < m_levelSetups.Count)
            transform.localScale = Vector3.one * m_levelSetups[level - 2].m_scale;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public bool m_levelMultiplier = true;
        public bool m_onePerPlayer;
    }

    public List<Drop> m_drops = new List<Drop>();

    // Loot belongs to the real game.
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => new List<KeyValuePair<GameObject, int>>();
}
