// Stand-in for the game's own assembly (assembly_valheim): build pieces and their health, stations,
// wards, effects, items, inventories, containers, ObjectDB, global keys and the world level. Plain
// working replacement for running the mod outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { NoBuildCost, NoCraftCost, PlayerDamage, EnemyDamage }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    void Awake() { instance = this; }
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
    }
}

/// <summary>A grid of item stacks, filled top row first, left to right.</summary>
public class Inventory
{
    readonly string m_name;
    readonly int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    /// <summary>
    /// The quality and matchWorldLevel arguments are ignored in this stub, and every stack with the
    /// name is counted. The game's own count can filter stacks by quality and world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Stacks onto matching stacks, then fills free cells; false, with nothing changed, when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
            + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        if (item.m_stack > room) return false;
        int left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => Stacks(i, item)))
        {
            int move = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += move; left -= move;
        }
        while (left > 0)
        {
            var added = item.Clone();
            added.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            added.m_gridPos = FreeCell();
            m_inventory.Add(added);
            left -= added.m_stack;
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount; item.m_worldLevel = Game.m_worldLevel; item.m_equipped = false;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        return true;
    }

    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            package.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack); package.Write(item.m_gridPos.x); package.Write(item.m_gridPos.y);
            package.Write(item.m_equipped); package.Write(item.m_worldLevel);
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        for (int n = package.ReadInt(); n > 0; n--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(package.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = package.ReadInt();
            item.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt());
            item.m_equipped = package.ReadBool(); item.m_worldLevel = package.ReadInt();
            m_inventory.Add(item);
        }
    }

    static bool Stacks(ItemDrop.ItemData held, ItemDrop.ItemData item) =>
        held.m_shared.m_name == item.m_shared.m_name && held.m_worldLevel == item.m_worldLevel && held.m_stack < held.m_shared.m_maxStackSize;

    Vector2i FreeCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        throw new InvalidOperationException("Inventory " + m_name + " is full");
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    /// <summary>Spawns each enabled effect prefab at the given pose.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID target = default)
    {
        var created = new List<GameObject>();
        foreach (var effect in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab))
        {
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            go.SetActive(true);
            if (baseParent) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class Piece : MonoBehaviour
{
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_isUpgrade;
    public Sprite m_icon;
    public string m_name = "";
    public int m_comfort;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = "";
    public EffectList m_placeEffect = new EffectList();

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public long GetCreator()
    {
        var view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    }

    /// <summary>The global key under which building this piece costs nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class HitData
{
    public float m_damage;
    public float GetTotalDamage() => m_damage;
}

/// <summary>A piece's health, kept in its ZDO; damage lowers it, removal and zero health destroy the piece.</summary>
public class WearNTear : MonoBehaviour
{
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots;
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public Vector3 m_comOffset;
    public bool m_noSupportWear = true;
    public bool m_staticPosition = true;
    /// <summary>How well the piece is held up, from 0 to 1; wear sets in below a tenth.</summary>
    public float m_support = 1f;
    ZNetView m_nview;

    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble }

    void Awake() { m_nview = GetComponent<ZNetView>(); }
    void Update() { if (m_nview && m_nview.IsValid()) UpdateWear(Time.deltaTime); }

    public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) { if (m_nview.IsValid()) ApplyDamage(hit.GetTotalDamage()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage)
    {
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove() { if (m_nview.IsValid()) RPC_Remove(ZNet.GetUID()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender) { if (m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject); }

    /// <summary>An unsupported piece that wears loses a tenth of its full health a second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (m_noSupportWear && m_support < 0.1f) ApplyDamage(m_health * 0.1f * time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_nview && m_nview.IsValid();
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    void Awake() { m_allStations.Add(this); }
    void OnDestroy() { m_allStations.Remove(this); }

    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.Any(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

/// <summary>A ward: inside its radius only its creator and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public readonly List<long> m_permitted = new List<long>();
    void Awake() { m_allAreas.Add(this); }
    void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() => isActiveAndEnabled;
    public bool IsInside(Vector3 point, float radius) =>
        Math.Sqrt((point.x - transform.position.x) * (point.x - transform.position.x) + (point.z - transform.position.z) * (point.z - transform.position.z)) < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}

/// <summary>A chest: its inventory, kept in its ZDO by Save.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    Inventory m_inventory;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (items.Length != 0) m_inventory.Load(new ZPackage(items));
    }

    public Inventory GetInventory() => m_inventory;

    public void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        m_nview.GetZDO().Set(ZDOVars.s_items, package.GetBase64());
    }
}
