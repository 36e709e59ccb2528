// Stand-in for the game's items (not the game): items on the ground, inventories, recipes and crafting.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_scaleByQuality;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        // The shared data stays shared; the custom data is the copy's own.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other)
        {
            return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality;
        }

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool simple = false)
        {
            // Only the localized description is returned here; the game's tooltip also lists the
            // item's stats, quality and weight.
            return Localization.instance.Localize(item.m_shared.m_description);
        }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    private void Start() { AutoStackItems(); }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    // Nearby items of the same name and quality join this stack while it has room.
    private void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1) return;
        foreach (Collider col in Physics.OverlapSphere(transform.position, 4f, LayerMask.GetMask("item")))
        {
            ItemDrop other = col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (other == null || other == this || other.m_nview == null || !other.m_nview.IsValid()) continue;
            ItemData o = other.m_itemData;
            if (o.m_shared.m_name != m_itemData.m_shared.m_name || o.m_quality != m_itemData.m_quality) continue;
            if (m_itemData.m_stack + o.m_stack > m_itemData.m_shared.m_maxStackSize) continue;
            m_itemData.m_stack += o.m_stack;
            other.m_nview.Destroy();
        }
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        // Only quality, stack and custom data are kept here; the game also stores durability,
        // variant and crafter.
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        var pkg = new ZPackage();
        pkg.Write(item.m_customData.Count);
        foreach (KeyValuePair<string, string> kv in item.m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        zdo.Set(ZDOVars.s_customData, Convert.ToBase64String(pkg.GetArray()));
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_quality = zdo.GetInt(ZDOVars.s_quality, item.m_quality);
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        string data = zdo.GetString(ZDOVars.s_customData, "");
        if (data.Length == 0) return;
        var pkg = new ZPackage(Convert.FromBase64String(data));
        item.m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void Changed() => m_onChanged?.Invoke();

    // Stacks onto free stacks of the same kind first; the rest goes into a free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        while (item.m_shared.m_maxStackSize > 1 && item.m_stack > 0)
        {
            ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (free == null) break;
            int moved = Math.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
            free.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack <= 0)
        {
            Changed();
            return true;
        }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return Place(item, new Vector2i(x, y));
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        // pos is not checked against the grid here; the game returns false for a position outside
        // its width and height.
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null) return Place(item, pos);
        if (!there.IsSameType(item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
        there.m_stack += item.m_stack;
        Changed();
        return true;
    }

    // Makes an item from its prefab name, as the game's console and rewards do.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool isNew)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        // variant, crafterID, crafterName, pickedUp and isNew are ignored here; the game sets the
        // variant and crafter on the new item.
        return AddItem(item) ? item : null;
    }

    private bool Place(ItemDrop.ItemData item, Vector2i pos)
    {
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    private ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        return m_inventory.Find(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == worldLevel
                                     && i.m_stack < i.m_shared.m_maxStackSize);
    }

    private static bool Matches(ItemDrop.ItemData i, string name, int quality, bool worldLevelBased)
    {
        return i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!worldLevelBased || i.m_worldLevel >= Game.m_worldLevel);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (Matches(i, name, quality, matchWorldLevel)) n += i.m_stack;
        return n;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.Find(i => isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : Matches(i, name, quality, false));
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (amount <= 0) break;
            if (!Matches(i, name, itemQuality, worldLevelBased)) continue;
            int took = Math.Min(i.m_stack, amount);
            i.m_stack -= took;
            amount -= took;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
        Changed();
    }

    // Items are saved by their prefab name and loaded back from ObjectDB.
    public void Save(ZPackage pkg)
    {
        // This layout has no version and holds only name, stack, quality, position and custom
        // data, so it does not match the game's inventory packages, which carry a version and more
        // fields.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), quality = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            var custom = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) custom[pkg.ReadString()] = pkg.ReadString();
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_customData = custom;
            Place(item, pos);
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;

        /// <summary>
        /// qualityLevel is ignored here; the game returns m_amount at quality 1 or below and
        /// (qualityLevel - 1) * m_amountPerLevel above it.
        /// </summary>
        public int GetAmount(int qualityLevel) => m_amount;
    }
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        return m_conversion.Exists(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}
