// Stand-in for the game's own classes (assembly_valheim): the player, its worn items and
// inventory, the equipment visuals, the network object that shares its values with other
// clients, and the item database. Only the members the plugins and the stand-in game call.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same text gives the same hash on every client and every run.
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    private void Awake() => instance = this;
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width = 8, m_height = 4;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    // Null when the item database has no such item or no slot is free.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null || GetEmptySlots() == 0) return null;
        var item = new ItemDrop.ItemData { m_dropPrefab = prefab, m_stack = stack, m_quality = quality };
        m_inventory.Add(item);
        return item;
    }
}

public class Humanoid : MonoBehaviour
{
    public enum Slot { Helmet, Chest, Legs, Weapon }

    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_rightItem;

    // Wears the item in the slot, or empties the slot with null.
    public void Wear(Slot slot, ItemDrop.ItemData item)
    {
        if (slot == Slot.Helmet) m_helmetItem = item;
        else if (slot == Slot.Chest) m_chestItem = item;
        else if (slot == Slot.Legs) m_legItem = item;
        else m_rightItem = item;
    }

    public ItemDrop.ItemData GetWorn(Slot slot) =>
        slot == Slot.Helmet ? m_helmetItem : slot == Slot.Chest ? m_chestItem : slot == Slot.Legs ? m_legItem : m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Inventory m_inventory = new Inventory();
    private long m_playerID;
    private string m_playerName = "";
    private bool m_dead;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Inventory GetInventory() => m_inventory;
    public bool IsDead() => m_dead;
    public void OnDeath() => m_dead = true;
}

// A networked object's values. The owner's copy and the copies other clients see share them.
public sealed class ZDO
{
    private readonly Dictionary<int, int> ints;
    private readonly bool owner;

    public ZDO() : this(new Dictionary<int, int>(), true) { }

    private ZDO(Dictionary<int, int> ints, bool owner)
    {
        this.ints = ints;
        this.owner = owner;
    }

    // What another client sees of this object: the same values, not owned.
    public ZDO RemoteCopy() => new ZDO(ints, false);

    public bool IsOwner() => owner;
    public int GetInt(int key, int defaultValue = 0) => ints.TryGetValue(key, out var value) ? value : defaultValue;
    public void Set(int key, int value) => ints[key] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public void SetZDO(ZDO zdo) => m_zdo = zdo;
}

public class VisEquipment : MonoBehaviour
{
    private static readonly int HelmetKey = "HelmetItem".GetStableHashCode();
    private static readonly int ChestKey = "ChestItem".GetStableHashCode();
    private static readonly int LegKey = "LegItem".GetStableHashCode();

    public bool m_isPlayer;
    public SkinnedMeshRenderer m_bodyModel;
    private ZNetView m_nview;
    private int m_currentHelmetItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void LateUpdate() => UpdateEquipmentVisuals();

    // The owner shows its worn items and publishes them; another client shows what the owner
    // published.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        ZDO zdo = m_nview == null ? null : m_nview.GetZDO();
        if (zdo == null || zdo.IsOwner())
        {
            var humanoid = GetComponent<Humanoid>();
            m_currentHelmetItemHash = Publish(zdo, HelmetKey, humanoid?.GetWorn(Humanoid.Slot.Helmet));
            m_currentChestItemHash = Publish(zdo, ChestKey, humanoid?.GetWorn(Humanoid.Slot.Chest));
            m_currentLegItemHash = Publish(zdo, LegKey, humanoid?.GetWorn(Humanoid.Slot.Legs));
            return;
        }
        m_currentHelmetItemHash = zdo.GetInt(HelmetKey);
        m_currentChestItemHash = zdo.GetInt(ChestKey);
        m_currentLegItemHash = zdo.GetInt(LegKey);
    }

    private static int Publish(ZDO zdo, int key, ItemDrop.ItemData item)
    {
        int hash = item?.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
        zdo?.Set(key, hash);
        return hash;
    }
}
