// Stand-in for the game's items (global namespace): ItemDrop with its item data and how it is
// saved, the inventory, the item database (ObjectDB), recipes, status effects, effect lists and
// crafting stations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Fishing
    }
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public GameObject m_pieceEnableObj;
    public GameObject m_pieceDisabledObj;
    [NonSerialized] public ZNetView m_nview;
    private bool m_isPiece;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch,
            Shoulder, Utility, Tool, TwoHandedWeaponLeft
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public Material m_armorMaterial;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_durability);
            pkg.Write(m_stack);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_worldLevel);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        public static void Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            item.m_durability = pkg.ReadSingle();
            item.m_stack = pkg.ReadInt();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_worldLevel = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--)
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
        }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview.GetZDO().GetInt("stack") > 0) LoadFromZDO(m_itemData, m_nview.GetZDO());
        else SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    private void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    public bool IsPiece() => m_isPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePiece(bool sendRPC = false)
    {
        if (sendRPC && m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_piece, true);
        m_isPiece = true;
        if (m_pieceEnableObj != null) m_pieceEnableObj.SetActive(true);
        if (m_pieceDisabledObj != null) m_pieceDisabledObj.SetActive(false);
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("quality", quality);
    }

    /// <summary>The game picks the item up into the character's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !character.GetInventory().AddItem(m_itemData.Clone())) return false;
        Destroy(gameObject);
        return true;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        if (drop.m_nview != null && drop.m_nview.IsValid()) SaveToZDO(drop.m_itemData, drop.m_nview.GetZDO());
        return drop;
    }

    public static void SaveToZDO(ItemData item, ZDO zdo) => SaveToZDO(item, zdo, -1);

    /// <summary>The item's own data on a ZDO; index numbers the keys of one of several items.</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        zdo.Set(p + "durability", item.m_durability);
        zdo.Set(p + "stack", item.m_stack);
        zdo.Set(p + "quality", item.m_quality);
        zdo.Set(p + "variant", item.m_variant);
        zdo.Set(p + "crafterID", item.m_crafterID);
        zdo.Set(p + "crafterName", item.m_crafterName);
        zdo.Set(p + "worldLevel", item.m_worldLevel);
        zdo.Set(p + "dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set(p + "data_" + i, pair.Key);
            zdo.Set(p + "data__" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo) => LoadFromZDO(item, zdo, -1);

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        string p = index < 0 ? "" : index + "_";
        item.m_durability = zdo.GetFloat(p + "durability", item.m_durability);
        item.m_stack = zdo.GetInt(p + "stack", item.m_stack);
        item.m_quality = zdo.GetInt(p + "quality", item.m_quality);
        item.m_variant = zdo.GetInt(p + "variant", item.m_variant);
        item.m_crafterID = zdo.GetLong(p + "crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(p + "crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt(p + "worldLevel", item.m_worldLevel);
        item.m_customData = new Dictionary<string, string>();
        int count = zdo.GetInt(p + "dataCount");
        for (int i = 0; i < count; i++)
            item.m_customData[zdo.GetString(p + "data_" + i)] = zdo.GetString(p + "data__" + i);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8;
    public int m_height = 4;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Every item takes a free slot here and the stack argument is ignored; the game's inventory
    /// first tops up existing stacks of the same item.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => m_inventory.Count < m_width * m_height;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>A new stack of the named item prefab.</summary>
    public ItemDrop.ItemData AddItem(string prefabName, int stack, int quality)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_dropPrefab = prefab;
        return AddItem(item) ? item : null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        // Unlike the game's Inventory, removal raises no on-changed callback, so nothing watching
        // the inventory hears of it.
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Takes amount units of the item with this name, as a building cost is paid.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) return;
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public int m_nameHash;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_scale;
        public string m_childTransform;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Only m_enabled and m_prefab are used; the game's EffectList also applies variant, attach,
    /// follow, child transform and scale settings, which are ignored here.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null)
                made.Add(UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot));
        return made.ToArray();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateItemHashes();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.m_nameHash == nameHash);
}
