// Stand-in for the game's armour stand and equipment visuals (global namespace): the stand's
// slots kept on its ZDO, its RPCs, and VisEquipment making each item's instance in its slot.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum VisSlot { HandLeft, HandRight, Helmet, Chest, Legs, Shoulder, Utility }

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public ZNetView m_nViewOverride;
    public Texture m_emptyBodyTexture;
    public Texture m_emptyBodyBumpTexture;
    public Texture m_emptyLegsTexture;
    public Texture m_emptyLegsBumpTexture;
    [SerializeField] private List<Collider> m_clothColliders = new List<Collider>();

    [NonSerialized] public GameObject m_rightItemInstance;
    [NonSerialized] public GameObject m_leftItemInstance;
    [NonSerialized] public GameObject m_helmetItemInstance;
    [NonSerialized] public List<GameObject> m_chestItemInstances;
    [NonSerialized] public List<GameObject> m_legItemInstances;
    [NonSerialized] public List<GameObject> m_shoulderItemInstances;
    [NonSerialized] public List<GameObject> m_utilityItemInstances;
    [NonSerialized] public int m_currentRightItemHash;
    [NonSerialized] public int m_currentLeftItemHash;
    [NonSerialized] public int m_currentHelmetItemHash;
    [NonSerialized] public int m_currentChestItemHash;
    [NonSerialized] public int m_currentLegItemHash;
    [NonSerialized] public int m_currentShoulderItemHash;
    [NonSerialized] public int m_currentUtilityItemHash;

    /// <summary>Shows the item of that hash in the slot: its attach child in a hand or on the
    /// head, its attach_skin children on the body; 0 empties the slot.</summary>
    public void SetItem(VisSlot slot, int hash, int variant = 0, int quality = 1)
    {
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        switch (slot)
        {
            case VisSlot.HandRight:
                m_currentRightItemHash = hash;
                m_rightItemInstance = Attach(m_rightItemInstance, prefab, m_rightHand);
                break;
            case VisSlot.HandLeft:
                m_currentLeftItemHash = hash;
                m_leftItemInstance = Attach(m_leftItemInstance, prefab, m_leftHand);
                break;
            case VisSlot.Helmet:
                m_currentHelmetItemHash = hash;
                m_helmetItemInstance = Attach(m_helmetItemInstance, prefab, m_helmet);
                break;
            case VisSlot.Chest:
                m_currentChestItemHash = hash;
                m_chestItemInstances = Skin(m_chestItemInstances, prefab);
                break;
            case VisSlot.Legs:
                m_currentLegItemHash = hash;
                m_legItemInstances = Skin(m_legItemInstances, prefab);
                break;
            case VisSlot.Shoulder:
                m_currentShoulderItemHash = hash;
                m_shoulderItemInstances = Skin(m_shoulderItemInstances, prefab);
                break;
            case VisSlot.Utility:
                m_currentUtilityItemHash = hash;
                m_utilityItemInstances = Skin(m_utilityItemInstances, prefab);
                break;
        }
    }

    private static GameObject Attach(GameObject old, GameObject prefab, Transform joint)
    {
        if (old != null) Destroy(old);
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach == null || joint == null) return null;
        GameObject instance = Instantiate(attach.gameObject, joint, false);
        instance.SetActive(true);
        return instance;
    }

    private List<GameObject> Skin(List<GameObject> old, GameObject prefab)
    {
        if (old != null) foreach (GameObject go in old) if (go != null) Destroy(go);
        var made = new List<GameObject>();
        if (prefab == null) return made;
        foreach (Transform child in prefab.transform)
            if (child.name == "attach_skin")
            {
                // The copies are only parented to this object; the game's VisEquipment also binds
                // each skinned renderer to m_bodyModel's bones, which never happens here.
                GameObject instance = Instantiate(child.gameObject, transform, false);
                instance.SetActive(true);
                made.Add(instance);
            }
        return made;
    }
}

public class ArmorStand : MonoBehaviour
{
    [Serializable]
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
        public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;
    public EffectList m_effects = new EffectList();
    public Transform m_dropSpawnPoint;
    public int m_startPose;
    [NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        m_nview.Register<int, int, int>("RPC_SetVisualItem", RPC_SetVisualItem);
        for (int i = 0; i < m_slots.Count; i++)
            if (m_visEquipment != null) m_visEquipment.SetItem(m_slots[i].m_slot, GetAttachedItem(i), m_nview.GetZDO().GetInt(i + "_variant"));
    }

    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) => slot.m_supportedTypes.Contains(item.m_shared.m_itemType);

    public bool HaveAttachment(int index) => GetAttachedItem(index) != 0;

    public int GetAttachedItem(int index) => m_nview.GetZDO().GetInt(index + "_item");

    /// <summary>Runs on the owner: hands the stand over to whoever asked.</summary>
    public void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(sender);
    }

    public void RPC_SetVisualItem(long sender, int index, int itemHash, int variant)
    {
        if (index >= 0 && index < m_slots.Count && m_visEquipment != null)
            m_visEquipment.SetItem(m_slots[index].m_slot, itemHash, variant);
    }
}
