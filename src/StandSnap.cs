/*
 * Previews a weapon-crate placement item fitted onto the armor stand the local player is aiming
 * at, and turns a placement click into putting one carried copy on that stand. Each frame the
 * placement-ghost postfix picks a stand and slot and, when the target changes, builds a
 * collider-free clone of the stand prefab's visual equipment posed like the live stand. It also
 * hides the ghost and the item the stand currently shows in that slot, and repaints chest or legs
 * body textures on the live stand. Clear undoes all of this through the shared static fields. The
 * placement prefix hands the work to a StandPut component, which waits for ownership of the
 * stand's network object, writes the item into its ZDO, broadcasts the visual and returns any
 * displaced item.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// The class-level attribute lets each method below name its own patch target through its own
    /// HarmonyPatch attribute.
    /// </summary>
    [HarmonyPatch]
    public static class StandSnap
    {
        private const string PreviewName = "WeaponCrateStandPreview";
        /// <summary>
        /// Sent upwards from the stand's VisEquipment after body textures change, with no receiver
        /// required, so components on parent objects can react to it.
        /// </summary>
        public const string PaintChangedMessage = "WeaponCrateStandPaintChanged";
        /// <summary>
        /// Index 0 must exist on the body material for SetPaint to change anything. EmptyPaint maps
        /// indexes 0 and 1 to empty textures, so index 2 gets null when the armor material lacks
        /// it.
        /// </summary>
        private static readonly int[] ChestPaint = { Shader.PropertyToID("_ChestTex"), Shader.PropertyToID("_ChestBumpMap"), Shader.PropertyToID("_ChestMetal") };
        private static readonly int[] LegsPaint = { Shader.PropertyToID("_LegsTex"), Shader.PropertyToID("_LegsBumpMap"), Shader.PropertyToID("_LegsMetal") };

        /// <summary>
        /// The stand, slot, ghost and prefab name the current preview was built for; UpdateTarget
        /// rebuilds the preview when any of them differs.
        /// </summary>
        private static ArmorStand s_stand;
        private static int s_slot = -1;
        private static GameObject s_ghost;
        private static string s_itemName;
        private static GameObject s_preview;
        /// <summary>
        /// Only renderers that were visible when hidden are recorded here, so Clear turns back on
        /// just the ones this class switched off.
        /// </summary>
        private static readonly List<Renderer> s_hiddenGhost = new List<Renderer>();
        private static readonly List<Renderer> s_hiddenOld = new List<Renderer>();
        /// <summary>
        /// Scratch list reused every frame to avoid allocating a new one.
        /// </summary>
        private static readonly List<Renderer> s_renderers = new List<Renderer>();
        /// <summary>
        /// Never reset, so only the first preview failure is logged.
        /// </summary>
        private static bool s_failLogged;

        // Stand whose paint was changed for the preview.
        private static VisEquipment s_paintedVis;
        /// <summary>
        /// Only meaningful while s_paintedVis is non-null.
        /// </summary>
        private static VisSlot s_paintedSlot;

        /// <summary>
        /// Low priority places this postfix after postfixes of normal priority on the same method.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
                return;
            try { UpdateTarget(__instance); }
            catch (Exception e)
            {
                // Clearing on failure restores hidden renderers and paint, so a throwing frame
                // leaves no half-built preview behind.
                Clear();
                if (!s_failLogged)
                {
                    s_failLogged = true;
                    Debug.LogWarning(Launch.projectName + " Armor stand preview failed: " + e);
                }
            }
        }

        private static void UpdateTarget(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            // A ghost counts only when it is active, the player is in place mode and it carries
            // the crate marker; any other case yields null and falls through to Clear.
            ItemDrop drop = ghost != null && ghost.activeSelf && player.InPlaceMode() && ghost.GetComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>() != null
                ? ghost.GetComponent<ItemDrop>()
                : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || !FindTarget(player, drop, Utils.GetPrefabName(ghost), out ArmorStand stand, out int slot))
            {
                Clear();
                return;
            }
            string itemName = Utils.GetPrefabName(ghost);
            // While the target is unchanged the existing preview is kept and only the ghost hiding
            // below is reapplied.
            if (stand != s_stand || slot != s_slot || ghost != s_ghost || itemName != s_itemName || s_preview == null)
            {
                Clear();
                s_stand = stand;
                s_slot = slot;
                s_ghost = ghost;
                s_itemName = itemName;
                Show(player, stand, slot, drop);
            }
            // Ghost renderers are collected every frame. Ones already forced off, including those
            // hidden on an earlier frame, are skipped, so each appears once in s_hiddenGhost.
            s_renderers.Clear();
            ghost.GetComponentsInChildren(s_renderers);
            foreach (Renderer r in s_renderers)
            {
                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    s_hiddenGhost.Add(r);
                }
            }
            s_renderers.Clear();
        }

        private static bool FindTarget(Player player, ItemDrop drop, string itemName, out ArmorStand stand, out int slot)
        {
            stand = null;
            slot = -1;
            // The stand is whatever ArmorStand sits on or above the piece hit by the player's
            // piece ray test.
            if (!player.PieceRayTest(out _, out _, out Piece piece, out _, out _, false) || piece == null)
                return false;
            stand = piece.GetComponentInParent<ArmorStand>();
            if (stand == null || stand.m_nview == null || !stand.m_nview.IsValid() || stand.m_slots == null)
            {
                stand = null;
                return false;
            }
            // Both out values are reset to null and -1 on every failing path, so callers never see
            // a partial target.
            slot = ChooseSlot(stand, drop.m_itemData, itemName);
            if (slot < 0)
            {
                stand = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Worn item types may use any slot that accepts them; other items need an attach child and
        /// only hand slots. The first free slot wins, otherwise the first occupied one is replaced.
        /// For example, with slot 0 occupied and slots 1 and 2 free the result is 1; with all three
        /// occupied it is 0; with none accepting it is -1.
        /// </summary>
        private static int ChooseSlot(ArmorStand stand, ItemDrop.ItemData item, string itemName)
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool worn = ArmorRig.IsWornType(type);
            if (!worn && !HasAttachChild(item, itemName))
                return -1;
            int free = -1;
            int replace = -1;
            for (int i = 0; i < stand.m_slots.Count; i++)
            {
                ArmorStand.ArmorStandSlot slot = stand.m_slots[i];
                if (slot == null || !stand.CanAttach(slot, item))
                    continue;
                if (!worn && slot.m_slot != VisSlot.HandRight && slot.m_slot != VisSlot.HandLeft)
                    continue;
                if (!stand.HaveAttachment(i))
                {
                    if (free < 0)
                        free = i;
                }
                else if (replace < 0)
                    replace = i;
            }
            return free >= 0 ? free : replace;
        }

        /// <summary>
        /// An unknown prefab gives false even for legs or chest. Legs and chest pass without
        /// checking children, while other types need a direct child named attach or attach_skin,
        /// since nested children are not searched.
        /// </summary>
        private static bool HasAttachChild(ItemDrop.ItemData item, string itemName)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null)
                return false;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
                return true;
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                string name = prefab.transform.GetChild(i).gameObject.name;
                if (name == "attach" || name == "attach_skin")
                    return true;
            }
            return false;
        }

        private static void Show(Player player, ArmorStand stand, int slot, ItemDrop drop)
        {
            ArmorStand.ArmorStandSlot armorSlot = stand.m_slots[slot];
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(s_itemName);
            string candidate = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            // A hash of 0 means the slot is empty, which selects the "Put on" message instead of
            // "Swap".
            int attachedHash = stand.GetAttachedItem(slot);
            GameObject attachedPrefab = attachedHash != 0 ? ObjectDB.instance.GetItemPrefab(attachedHash) : null;
            if (attachedPrefab != null)
                player.Message(MessageHud.MessageType.Center, Text("tag_weaponcrate_swap_bal", "Swap") + ": " + Localization.instance.Localize(attachedPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " > " + candidate);
            else
                player.Message(MessageHud.MessageType.Center, Text("tag_weaponcrate_put_on_bal", "Put on") + ": " + candidate);
            // The message is already sent when this returns early. s_preview then stays null, so
            // UpdateTarget calls Show again on the next frame.
            if (itemPrefab == null || stand.m_visEquipment == null)
                return;
            // The clone comes from the registered prefab of the stand, found by the live stand's
            // prefab name, not from the live object.
            GameObject standPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(stand.gameObject)) : null;
            ArmorStand prefabStand = standPrefab != null ? standPrefab.GetComponent<ArmorStand>() : null;
            if (prefabStand == null || prefabStand.m_visEquipment == null)
                return;

            Transform visTransform = stand.m_visEquipment.transform;
            // The root starts inactive, so the clone created under it does not wake until the root
            // is activated after colliders, renderers and the animator are dealt with.
            GameObject preview = new GameObject(PreviewName);
            preview.SetActive(false);
            // Copying the live VisEquipment's local transform under the same parent puts the clone
            // exactly over it.
            preview.transform.SetParent(visTransform.parent, false);
            preview.transform.localPosition = visTransform.localPosition;
            preview.transform.localRotation = visTransform.localRotation;
            preview.transform.localScale = visTransform.localScale;

            GameObject clone = UnityEngine.Object.Instantiate(prefabStand.m_visEquipment.gameObject, preview.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            VisEquipment vis = clone.GetComponent<VisEquipment>();
            // The clone's VisEquipment gets its own inactive ZNetView through m_nViewOverride
            // instead of using the stand's.
            GameObject nviewGo = new GameObject("nview");
            nviewGo.SetActive(false);
            nviewGo.transform.SetParent(preview.transform, false);
            vis.m_nViewOverride = nviewGo.AddComponent<ZNetView>();

            // Renderers that come with the cloned prefab are disabled, so only items attached
            // later by SetItem show. The animator is disabled so it does not drive the bones
            // copied below.
            foreach (Collider col in clone.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            Animator animator = clone.GetComponentInChildren<Animator>(true);
            if (animator != null)
                animator.enabled = false;

            preview.SetActive(true);
            // Bones are copied after activation, once the clone's own components have woken.
            CopyBones(visTransform, clone.transform);

            ItemDrop.ItemData data = drop.m_itemData;
            // The item is identified by the stable hash of its prefab name, with the variant and
            // quality of the dropped item.
            vis.SetItem(armorSlot.m_slot, itemPrefab.name.GetStableHashCode(), data.m_variant, data.m_quality);

            // Hiding and repainting act on the live stand's VisEquipment, not on the clone.
            s_preview = preview;
            HideOld(stand.m_visEquipment, armorSlot.m_slot);
            PaintPreview(stand.m_visEquipment, armorSlot.m_slot, drop.m_itemData.m_shared.m_armorMaterial);
        }

        // Poses of animated armor follow the stand's bones by name, instead of the prefab's
        // rest pose.
        private static void CopyBones(Transform from, Transform to)
        {
            Transform fromRoot = FindChild(from, "Armature");
            Transform toRoot = FindChild(to, "Armature");
            if (fromRoot == null || toRoot == null)
                return;
            // In the clone the first transform with a given name wins. Stand bones without a match
            // are skipped, and all stand bones sharing a name write to the same target.
            var bones = new Dictionary<string, Transform>();
            foreach (Transform b in toRoot.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(b.name))
                    bones[b.name] = b;
            }
            foreach (Transform bone in fromRoot.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.TryGetValue(bone.name, out Transform target))
                    continue;
                target.localPosition = bone.localPosition;
                target.localRotation = bone.localRotation;
                target.localScale = bone.localScale;
            }
        }

        /// <summary>
        /// The search includes root itself and returns the first match in GetComponentsInChildren
        /// order, or null.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Only Chest and Legs slots are painted. s_paintedVis is set only when SetPaint really
        /// changed the material, so Clear restores paint only then.
        /// </summary>
        private static void PaintPreview(VisEquipment vis, VisSlot slot, Material armor)
        {
            int[] props = slot == VisSlot.Chest ? ChestPaint : slot == VisSlot.Legs ? LegsPaint : null;
            if (props == null || vis == null || vis.m_bodyModel == null)
                return;
            if (!SetPaint(vis, props, armor))
                return;
            s_paintedVis = vis;
            s_paintedSlot = slot;
        }

        private static bool SetPaint(VisEquipment vis, int[] props, Material armor)
        {
            // Renderer.material gives this renderer its own material instance, so the shared
            // material of other stands is left alone.
            Material mat = vis.m_bodyModel.material;
            if (mat == null || !mat.HasProperty(props[0]))
                return false;
            foreach (int prop in props)
            {
                if (!mat.HasProperty(prop))
                    continue;
                // Each property takes the armor's texture when the armor material has it;
                // otherwise it takes the empty body or legs texture, or null for the metal map.
                Texture paint = armor != null && armor.HasProperty(prop) ? armor.GetTexture(prop) : EmptyPaint(vis, prop);
                mat.SetTexture(prop, paint);
            }
            vis.gameObject.SendMessageUpwards(PaintChangedMessage, SendMessageOptions.DontRequireReceiver);
            return true;
        }

        // Recomputes paint of the displayed armor from the stand's current hashes; the empty
        // textures stand in when no armor is shown.
        private static void PaintActual(VisEquipment vis, VisSlot slot)
        {
            if (vis == null || vis.m_bodyModel == null)
                return;
            int[] props = slot == VisSlot.Chest ? ChestPaint : slot == VisSlot.Legs ? LegsPaint : null;
            if (props == null)
                return;
            // The current hashes say which chest or legs item the stand shows. A hash of 0, an
            // unknown prefab or a missing armor material leave armor null, so the empty textures
            // are used.
            int hash = slot == VisSlot.Chest ? vis.m_currentChestItemHash : vis.m_currentLegItemHash;
            GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Material armor = itemDrop != null ? itemDrop.m_itemData.m_shared.m_armorMaterial : null;
            SetPaint(vis, props, armor);
        }

        /// <summary>
        /// Only the texture and bump IDs of each set map to empty textures; any other ID, such as
        /// the metal maps, gets null.
        /// </summary>
        private static Texture EmptyPaint(VisEquipment vis, int prop)
        {
            if (prop == ChestPaint[0])
                return vis.m_emptyBodyTexture;
            if (prop == ChestPaint[1])
                return vis.m_emptyBodyBumpTexture;
            if (prop == LegsPaint[0])
                return vis.m_emptyLegsTexture;
            if (prop == LegsPaint[1])
                return vis.m_emptyLegsBumpTexture;
            return null;
        }

        /// <summary>
        /// Collects the live item instances shown in the given slot; slots not listed collect
        /// nothing. GetComponentsInChildren without true finds only renderers on active objects.
        /// </summary>
        private static void HideOld(VisEquipment vis, VisSlot slot)
        {
            var instances = new List<GameObject>();
            switch (slot)
            {
                case VisSlot.HandRight: instances.Add(vis.m_rightItemInstance); break;
                case VisSlot.HandLeft: instances.Add(vis.m_leftItemInstance); break;
                case VisSlot.Helmet: instances.Add(vis.m_helmetItemInstance); break;
                case VisSlot.Chest:
                    if (vis.m_chestItemInstances != null)
                        instances.AddRange(vis.m_chestItemInstances);
                    break;
                case VisSlot.Legs:
                    if (vis.m_legItemInstances != null)
                        instances.AddRange(vis.m_legItemInstances);
                    break;
                case VisSlot.Shoulder:
                    if (vis.m_shoulderItemInstances != null)
                        instances.AddRange(vis.m_shoulderItemInstances);
                    break;
                case VisSlot.Utility:
                    if (vis.m_utilityItemInstances != null)
                        instances.AddRange(vis.m_utilityItemInstances);
                    break;
            }
            foreach (GameObject go in instances)
            {
                if (go == null)
                    continue;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (!r.forceRenderingOff)
                    {
                        r.forceRenderingOff = true;
                        s_hiddenOld.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// Safe to call when nothing is shown; it then only resets the target fields. Paint is
        /// rebuilt from the stand's current item hashes rather than from saved textures, and
        /// Destroy removes the preview at the end of the frame.
        /// </summary>
        private static void Clear()
        {
            if (s_preview != null)
                UnityEngine.Object.Destroy(s_preview);
            s_preview = null;
            foreach (Renderer r in s_hiddenGhost)
            {
                if (r != null)
                    r.forceRenderingOff = false;
            }
            s_hiddenGhost.Clear();
            foreach (Renderer r in s_hiddenOld)
            {
                if (r != null)
                    r.forceRenderingOff = false;
            }
            s_hiddenOld.Clear();
            if (s_paintedVis != null)
                PaintActual(s_paintedVis, s_paintedSlot);
            s_paintedVis = null;
            s_stand = null;
            s_slot = -1;
            s_ghost = null;
            s_itemName = null;
        }

        /// <summary>
        /// Returning true lets the normal placement run; returning false skips it, with __result
        /// reporting that nothing was placed.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        [HarmonyPrefix]
        private static bool TryPlacePiece_Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || piece == null || __instance.m_placementGhost == null
                    || __instance.m_placementGhost.GetComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>() == null)
                    return true;
                ItemDrop drop = __instance.m_placementGhost.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null
                    || !FindTarget(__instance, drop, Utils.GetPrefabName(__instance.m_placementGhost), out ArmorStand stand, out int slot))
                    return true;
                // Set before the checks so every path that returns false reports no placement.
                __result = false;
                if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false))
                {
                    __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                    return false;
                }
                // The item actually moved comes from DisplayItems.FirstCandidate by shared name,
                // not from the ghost's own item data.
                ItemDrop.ItemData item = DisplayItems.FirstCandidate(__instance.GetInventory(), drop.m_itemData.m_shared.m_name);
                if (item == null)
                {
                    __instance.Message(MessageHud.MessageType.Center, Text("tag_weaponcrate_need_unequipped_bal", "Carry an unequipped $1 to place it").Replace("$1", Localization.instance.Localize(drop.m_itemData.m_shared.m_name)));
                    return false;
                }
                // A stand can hold only one pending StandPut at a time.
                if (stand.GetComponent<StandPut>() != null)
                {
                    __instance.Message(MessageHud.MessageType.Center, "Armor stand is busy");
                    return false;
                }
                // Putting the item on finishes later in StandPut.Update; Clear removes the preview
                // at once.
                StandPut put = stand.gameObject.AddComponent<StandPut>();
                put.Setup(stand, slot, item, __instance);
                Clear();
                return false;
            }
            catch (Exception e)
            {
                Debug.LogWarning(Launch.projectName + " Putting the item on the armor stand failed: " + e);
                return true;
            }
        }

        /// <summary>
        /// A localized value that is empty or still contains its key counts as unresolved and gives
        /// the fallback. For example, an unresolved "$tag_weaponcrate_swap_bal" still contains the
        /// key, so "Swap" is returned.
        /// </summary>
        private static string Text(string key, string fallback)
        {
            string value = Localization.instance.Localize("$" + key);
            return string.IsNullOrEmpty(value) || value.Contains(key) ? fallback : value;
        }
    }

    /// <summary>
    /// Added to a stand by the placement prefix. It destroys itself after one Apply attempt, after
    /// a 3-second ownership timeout, or once the stand or player is gone.
    /// </summary>
    public sealed class StandPut : MonoBehaviour
    {
        private const float Timeout = 3f;
        private ArmorStand m_stand;
        private int m_slot;
        private ItemDrop.ItemData m_item;
        private Player m_player;
        private float m_start;
        private int m_initialItemHash;

        public void Setup(ArmorStand stand, int slot, ItemDrop.ItemData item, Player player)
        {
            m_stand = stand;
            m_slot = slot;
            m_item = item;
            m_player = player;
            m_start = Time.time;
            // The slot's item hash is captured now so Apply can back off if the slot changes
            // before ownership arrives.
            m_initialItemHash = stand.m_nview.GetZDO().GetInt(ItemKey(slot), 0);
            if (!stand.m_nview.IsOwner())
                stand.m_nview.InvokeRPC("RPC_RequestOwn");
        }

        private void Update()
        {
            if (m_stand == null || m_stand.m_nview == null || !m_stand.m_nview.IsValid() || m_player == null)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            if (!m_stand.m_nview.IsOwner())
            {
                // Time.time is measured from Setup, so the wait lasts Timeout seconds of game
                // time.
                if (Time.time - m_start > Timeout)
                {
                    Debug.LogWarning(Launch.projectName + " Armor stand: no ownership of " + m_stand.name + " after " + Timeout + " s; item not put on.");
                    UnityEngine.Object.Destroy(this);
                }
                return;
            }
            // The component is destroyed after one attempt whether Apply succeeded, returned early
            // or threw.
            try { Apply(); }
            catch (Exception e) { Debug.LogWarning(Launch.projectName + " Putting the item on the armor stand failed: " + e); }
            UnityEngine.Object.Destroy(this);
        }

        private void Apply()
        {
            Inventory inv = m_player.GetInventory();
            // Time may have passed since Setup, so ownership, the unchanged slot, ward access and
            // the item's presence and unequipped state are checked again. Any failed check returns
            // without a message.
            if (!m_stand.m_nview.IsOwner() || m_stand.m_nview.GetZDO().GetInt(ItemKey(m_slot), 0) != m_initialItemHash
                || !PrivateArea.CheckAccess(m_stand.transform.position, 0f, true, false) || !inv.ContainsItem(m_item)
                || m_item.m_equipped)
                return;
            ZDO zdo = m_stand.m_nview.GetZDO();
            // Without a drop prefab, the first ObjectDB item with the same shared name is used.
            GameObject prefab = m_item.m_dropPrefab != null ? m_item.m_dropPrefab
                : ObjectDB.instance.m_items.Find(x => x.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == m_item.m_shared.m_name);
            if (prefab == null)
                return;
            // The displaced item is read from the ZDO before it is overwritten.
            ItemDrop.ItemData displaced = ReadSlot(zdo, m_slot);

            // Only one unit goes on the stand, as an unequipped clone.
            ItemDrop.ItemData put = m_item.Clone();
            put.m_stack = 1;
            put.m_equipped = false;
            int hash = prefab.name.GetStableHashCode();

            // One unit is removed before the ZDO writes. If a write throws, the clone is added
            // back and the exception rethrown; an error is logged if it no longer fits.
            inv.RemoveOneItem(m_item);
            try
            {
                ItemDrop.SaveToZDO(put, zdo, m_slot);
                zdo.Set(VariantKey(m_slot), put.m_variant);
                zdo.Set(ItemKey(m_slot), hash);
            }
            catch
            {
                if (!inv.AddItem(put))
                    Debug.LogError(Launch.projectName + " StandSnap rollback requires manual recovery");
                throw;
            }
            // Every peer is told the slot, item hash and variant so they update the stand's
            // visuals.
            m_stand.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", m_slot, hash, put.m_variant);

            if (displaced != null)
                GiveBack(m_stand, displaced, inv);
            // ReadSlot always sets m_dropPrefab, so displaced.m_dropPrefab is non-null here.
            Launch.Log("Armor stand " + m_stand.name + " slot " + m_slot + ": " + prefab.name + (displaced != null ? ", gave back " + displaced.m_dropPrefab.name : ""));
            Effect(m_stand.m_effects, m_stand.transform.position);
        }

        /// <summary>
        /// Slot 2, for example, hashes the string "2_item"; VariantKey works the same way with
        /// "_variant".
        /// </summary>
        public static int ItemKey(int slot)
        {
            return (slot + "_item").GetStableHashCode();
        }

        public static int VariantKey(int slot)
        {
            return (slot + "_variant").GetStableHashCode();
        }

        /// <summary>
        /// A hash of 0 means an empty slot, giving null, as does an unknown prefab. Otherwise the
        /// prefab's item data is cloned and the fields saved for this slot are loaded over it.
        /// </summary>
        public static ItemDrop.ItemData ReadSlot(ZDO zdo, int slot)
        {
            int hash = zdo.GetInt(ItemKey(slot), 0);
            if (hash == 0)
                return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return null;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            ItemDrop.LoadFromZDO(data, zdo, slot);
            data.m_dropPrefab = prefab;
            data.m_equipped = false;
            return data;
        }

        /// <summary>
        /// The item goes into the inventory when it fits; otherwise it is dropped at the stand's
        /// drop spawn point, or at the stand itself when none is set.
        /// </summary>
        public static void GiveBack(ArmorStand stand, ItemDrop.ItemData item, Inventory inv)
        {
            if (inv.CanAddItem(item, -1))
            {
                inv.AddItem(item);
                return;
            }
            Transform spawn = stand.m_dropSpawnPoint != null ? stand.m_dropSpawnPoint : stand.transform;
            ItemDrop.DropItem(item, item.m_stack, spawn.position, spawn.rotation);
        }

        public static void Effect(EffectList effects, Vector3 position)
        {
            try
            {
                // A null effect list is skipped, and exceptions from creating effects are logged,
                // not rethrown.
                effects?.Create(position, Quaternion.identity);
            }
            catch (Exception e)
            {
                Launch.Log("Armor stand effect skipped: " + e.Message);
            }
        }
    }
}
