// Stand-in for the game's items, recipes, stations and inventories (global types of its assembly).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i {
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    public class SharedData {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public float m_food, m_foodStamina, m_foodEitr;
        public bool m_questItem;
    }

    public class ItemData {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped, m_pickedUp;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone() {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

public class Piece : MonoBehaviour {
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour { }

public class Recipe : UnityEngine.Object {
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_noCraftOnlyUpgrade, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CookingStation : MonoBehaviour {
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public class ItemConversion {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab && prefab.name == name);
}

/// <summary>A grid of item stacks.</summary>
public class Inventory {
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item) => m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    private IEnumerable<Vector2i> EmptySlots() {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) yield return new Vector2i(x, y);
    }

    /// <summary>How many of this item fit, onto open stacks and into empty slots.</summary>
    public int Room(ItemDrop.ItemData item) => Stacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + EmptySlots().Count() * Math.Max(1, item.m_shared.m_maxStackSize);

    public bool AddItem(ItemDrop.ItemData item) {
        if (Room(item) < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in Stacks(item).ToList()) {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        foreach (Vector2i slot in EmptySlots().ToList()) {
            if (left <= 0) break;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    public void Save(ZPackage pkg) {
        pkg.Write(m_width);
        pkg.Write(m_height);
        foreach (ItemDrop.ItemData item in m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)) {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_equipped.ToString());
            pkg.Write(item.m_crafterName);
            foreach (KeyValuePair<string, string> data in item.m_customData.OrderBy(d => d.Key, StringComparer.Ordinal)) pkg.Write(data.Key + "=" + data.Value);
        }
    }
}

public class ZPackage {
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    public ZPackage() { writer = new BinaryWriter(stream); }
    public void Write(int data) => writer.Write(data);
    public void Write(string data) => writer.Write(data);
    public string GetBase64() { writer.Flush(); return Convert.ToBase64String(stream.ToArray()); }
}
