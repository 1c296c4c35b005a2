/*
 * Sorts item types into weapon and armor groups, reads an item's first icon without throwing, and
 * picks the part of a prefab that can serve as its visual. The visual search looks first for a
 * child named "attach", found breadth-first and matched without regard to case. Failing that, it
 * takes the first MeshRenderer whose GameObject has no SkinnedMeshRenderer. HasUsableVisual and
 * PickVisualRoot use the same test: the first reports whether a candidate exists, and the second
 * returns it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraviNia
{
    public class ItemUtils
    {


/// <summary>
/// Shield is the only type whose result depends on the flag. IsArmorType returns the opposite for
/// Shield, so for any one flag value a shield lands in exactly one of the two groups. Torch and Bow
/// count as weapons whatever the flag is.
/// </summary>
public static bool IsWeaponType(ItemDrop.ItemData.ItemType type, bool shieldsAreWeapons)
{
    if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon) return true;
    if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon) return true;
    if (type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return true;
    if (type == ItemDrop.ItemData.ItemType.Bow) return true;
    if (type == ItemDrop.ItemData.ItemType.Torch) return true;
    if (type == ItemDrop.ItemData.ItemType.Shield) return shieldsAreWeapons;
    return false;
}

/// <summary>
/// Passing the same shieldsAreWeapons value here and to IsWeaponType keeps the two groups apart,
/// since Shield is the only type either method checks against the flag.
/// </summary>
public static bool IsArmorType(ItemDrop.ItemData.ItemType type, bool shieldsAreWeapons)
{
    if (type == ItemDrop.ItemData.ItemType.Helmet) return true;
    if (type == ItemDrop.ItemData.ItemType.Chest) return true;
    if (type == ItemDrop.ItemData.ItemType.Legs) return true;
    if (type == ItemDrop.ItemData.ItemType.Shoulder) return true;
    if (type == ItemDrop.ItemData.ItemType.Utility) return true;
    if (type == ItemDrop.ItemData.ItemType.Shield) return !shieldsAreWeapons;
    return false;
}

public static bool HasAnyIcon(ItemDrop drop)
{
    // Each link of the chain is tested first, so a drop without item data or shared data gives
    // false rather than an exception.
    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
    try
    {
        var icons = drop.m_itemData.m_shared.m_icons;
        // True needs a non-empty array whose first entry is non-null, so an array like [null,
        // sprite] counts as having no icon.
        return icons != null && icons.Length > 0 && icons[0] != null;
    }
    catch { return false; }
}

/// <summary>
/// There are no null checks here, so a null drop or missing shared data throws and the catch turns
/// that into null. A non-empty array can still return null when its first entry is null.
/// </summary>
public static Sprite SafeFirstIcon(ItemDrop drop)
{
    try
    {
        var icons = drop.m_itemData.m_shared.m_icons;
        if (icons != null && icons.Length > 0) return icons[0];
    }
    catch { }
    return null;
}







public static bool HasUsableVisual(GameObject prefab)
{
    if (prefab == null) return false;
    var attach = FindChildRecursiveByName(prefab.transform, "attach");
    if (attach != null && !attach.name.Equals("attach_skin", StringComparison.OrdinalIgnoreCase))
        return true;

    // Passing true also returns renderers on inactive children and on the prefab root itself.
    var meshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
    if (meshes == null || meshes.Length == 0) return false;

    // The first qualifying renderer in GetComponentsInChildren order settles the result, so later
    // renderers are never inspected.
    foreach (var mr in meshes)
    {
        if (mr == null) continue;
        var go = mr.gameObject;
        if (go == null) continue;
        if (go.GetComponent<SkinnedMeshRenderer>() != null) continue; // pomijamy SkinnedMeshRenderer
        return true;
    }
    return false;
}

        /// <summary>
        /// The search is breadth-first, so the root is tested first, then its children level by
        /// level. The shallowest match wins, and at equal depth the lower child index wins. For
        /// example, a depth-1 child "Attach" beats a depth-2 "attach". A null root or an empty name
        /// returns null without searching.
        /// </summary>
        public static Transform FindChildRecursiveByName(Transform root, string wantedName)
        {
            if (root == null || string.IsNullOrEmpty(wantedName)) return null;
            var q = new Queue<Transform>();
            q.Enqueue(root);
            while (q.Count > 0)
            {
                var t = q.Dequeue();
                // A null transform taken from the queue is skipped, so its subtree is never
                // searched.
                if (t == null) continue;
                if (!string.IsNullOrEmpty(t.name) && t.name.Equals(wantedName, StringComparison.OrdinalIgnoreCase))
                    return t;
                for (int i = 0; i < t.childCount; i++)
                    q.Enqueue(t.GetChild(i));
            }
            return null;
        }

        /// Zwraca najlepszy kandydat na wizualny prefab do używania w „model”:
        /// - jeśli jest dziecko 'attach' (nie 'attach_skin') → weź to dziecko
        /// - w przeciwnym razie weź pierwszy sensowny MeshRenderer
        public static GameObject PickVisualRoot(GameObject prefab)
        {
            if (prefab == null) return null;

            var attach = FindChildRecursiveByName(prefab.transform, "attach");
            if (attach != null && !attach.name.Equals("attach_skin", StringComparison.OrdinalIgnoreCase))
                return attach.gameObject;

            // includeInactive is true, so disabled mesh objects can still be returned as the
            // visual root.
            var meshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
            if (meshes == null || meshes.Length == 0) return null;

            foreach (var mr in meshes)
            {
                if (mr == null) continue;
                var go = mr.gameObject;
                if (go == null) continue;
                // The same skip as in HasUsableVisual, so both methods agree on which mesh
                // qualifies.
                if (go.GetComponent<SkinnedMeshRenderer>() != null) continue;
                return go;
            }
            return null;
        }
    }
}
