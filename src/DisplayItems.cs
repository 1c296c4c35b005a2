/*
 * Harmony patches make pieces with the weapon crate marker cost actual unequipped inventory
 * copies, and refund those same copies. During ghost updates, the local player's qualifying stack
 * total is compared with the first requirement. A shortfall invalidates the ghost and records the
 * frame and item name, so a message appears if TryPlacePiece fails in that frame. On MakePiece the
 * copies are removed one at a time and saved on the display's ZDO, and the piece's requirements
 * are swapped for an empty array until the UpdatePlacement finalizer restores them. Dismantling
 * drops the saved copies; other patches adjust colliders, loot beams, highlighting, pickup and
 * ghost support.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    ///   Display pieces paid with the exact unequipped items the builder carries,
    /// stored on the display and given back when it is dismantled.
    /// </summary>
    [HarmonyPatch]
    public static class DisplayItems
    {
        /// <summary>
        /// Written as the first byte of every extra stored item package, and read back by
        /// LoadStored as the version passed to ItemData.Load.
        /// </summary>
        private const byte ItemVersion = 110;
        /// <summary>
        /// ZDO key holding how many copies a display stores. 0, the default, means it was not paid
        /// with stored items and the vanilla refund applies.
        /// </summary>
        private static readonly int StoredCountKey =
            StringExtensionMethods.GetStableHashCode("BraviNia_storedCount");
        /// <summary>
        /// Name of the item whose shortfall last invalidated the ghost, shown by
        /// TryPlacePiece_Postfix.
        /// </summary>
        private static string s_refusedItemName;

        /// <summary>
        /// Unity frame of that refusal. It is -1 until one happens, so the message only fires in
        /// the same frame as the check.
        /// </summary>
        private static int s_refusedFrame = -1;
        /// <summary>
        /// The selected piece whose m_resources was replaced, together with its original array.
        /// Both are null when nothing is swapped, and RestoreResources puts the array back.
        /// </summary>
        private static Piece s_swappedPiece;
        private static Piece.Requirement[] s_swappedResources;
        /// <summary>
        /// Shared empty array assigned while a paid placement finishes, so the selected piece
        /// reports no requirements.
        /// </summary>
        private static readonly Piece.Requirement[] NoResources = new Piece.Requirement[0];
        /// <summary>
        /// Set while MakePiece_Postfix removes and stores items, so any MakePiece_Postfix call made
        /// meanwhile returns early instead of paying again.
        /// </summary>
        private static bool s_placementInProgress;

        /// <summary>A prefab carrying the weapon crate piece marker.</summary>
        public static bool IsDisplayPrefab(Component c)
        {
            return c != null
                && c.GetComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>() != null;
        }

        private static bool IsPlacedDisplay(ItemDrop drop)
        {
            // A display counts as placed when the ItemDrop reports itself a piece, or when a valid
            // ZDO has the s_piece flag set. A missing or invalid net view leaves only the first
            // test.
            if (drop == null || !IsDisplayPrefab(drop))
                return false;
            ZNetView nview = drop.m_nview;
            return drop.IsPiece()
                || (nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_piece, false));
        }

        private static bool FreeBuild(Piece piece)
        {
            // Free build is on when the world has the piece's free-build global key set. With no
            // ZoneSystem instance it counts as off and the cost applies.
            return ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        }

        /// <summary>The first requirement of the piece with an item and a positive amount.</summary>
        private static Piece.Requirement CostOf(Piece piece)
        {
            // Only one requirement ever drives payment. For example, resources [null, Wood x0,
            // Sword x2, Stone x5] yield Sword x2, and this code never checks or charges the stone.
            if (piece == null || piece.m_resources == null)
                return null;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement != null
                    && requirement.m_resItem != null
                    && requirement.m_amount > 0)
                    return requirement;
            }
            return null;
        }

        /// <summary>
        ///   Unequipped copies of the item the player carries, lowest quality first,
        /// then least custom data, then carried order. An equipped copy is never taken.
        /// </summary>
        private static List<ItemDrop.ItemData> Candidates(Inventory inv, string sharedName)
        {
            // Skipped: null or other-named items, equipped copies, copies from a lower world level
            // than the current game, and empty stacks.
            List<ItemDrop.ItemData> candidates = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName
                    || item.m_equipped || item.m_worldLevel < Game.m_worldLevel || item.m_stack <= 0)
                    continue;
                candidates.Add(item);
            }
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            // List.Sort is not stable, so the final tie-break on inventory position keeps the
            // order the same on every call, and the live check and payment pick the same copies.
            // Example: a quality 2 sword, a quality 1 sword with one custom data entry and a
            // quality 1 sword with none are ordered as the plain quality 1, then the custom
            // quality 1, then the quality 2.
            candidates.Sort((a, b) =>
            {
                int cmp = a.m_quality.CompareTo(b.m_quality);
                if (cmp != 0)
                    return cmp;
                // Items with less custom data are spent first.
                cmp = (a.m_customData != null ? a.m_customData.Count : 0)
                    .CompareTo(b.m_customData != null ? b.m_customData.Count : 0);
                if (cmp != 0)
                    return cmp;
                return all.IndexOf(a).CompareTo(all.IndexOf(b));
            });
            return candidates;
        }

        /// <summary>The shared selection rule used by both the live check and payment.</summary>
        public static ItemDrop.ItemData FirstCandidate(Inventory inv, string sharedName)
        {
            List<ItemDrop.ItemData> candidates = Candidates(inv, sharedName);
            // Returns null when the player carries no qualifying copy.
            return candidates.Count > 0 ? candidates[0] : null;
        }

        private static int CountCandidates(Inventory inv, string sharedName)
        {
            // Sums stack sizes, not entries: stacks of 2 and 3 give 5, which covers a cost of 4.
            int total = 0;
            foreach (ItemDrop.ItemData item in Candidates(inv, sharedName))
                total += item.m_stack;
            return total;
        }

        /// <summary>
        ///   Marks the ghost invalid when the player carries too few unequipped
        /// copies to pay for the display.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            try
            {
                // Only the local player's valid display ghost is checked. A status that is already
                // invalid is left as it is, so other checks keep their own reasons.
                if (__instance != Player.m_localPlayer
                    || __instance.m_placementGhost == null
                    || __instance.m_placementStatus != Player.PlacementStatus.Valid
                    || !IsDisplayPrefab(__instance.m_placementGhost.transform))
                    return;

                Piece piece = __instance.GetSelectedPiece();
                Piece.Requirement requirement = CostOf(piece);
                // No cost is enforced when the piece has no usable requirement, ForceCostToSelf is
                // off, the player has no-cost mode, or free build applies. MakePiece_Postfix uses
                // the same exits, so the check and the payment agree.
                if (requirement == null
                    || !Launch.ForceCostToSelf
                    || __instance.m_noPlacementCost
                    || FreeBuild(piece))
                    return;

                string sharedName = requirement.m_resItem.m_itemData.m_shared.m_name;
                // Example: a cost of 3 with unequipped stacks of 1 and 1 gives 2 < 3, so the ghost
                // turns invalid even if a third, equipped copy is carried.
                if (CountCandidates(__instance.GetInventory(), sharedName) < requirement.m_amount)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                    __instance.SetPlacementGhostValid(false);
                    // The frame number ties this refusal to a TryPlacePiece call in the same
                    // frame; a failure in a later frame shows no message.
                    s_refusedFrame = UnityEngine.Time.frameCount;
                    s_refusedItemName = sharedName;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed so the ghost update continues, leaving the
                // status as it was.
                Debug.LogWarning(Launch.projectName + " Display placement check failed: " + e);
            }
        }

        /// <summary>Tells the player why a refused display could not be placed.</summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPostfix]
        private static void TryPlacePiece_Postfix(Player __instance, bool __result)
        {
            // Only a failed placement by the local player, in the frame of the last refusal, gets
            // this message; any other failure is left alone.
            if (__result
                || s_refusedFrame != UnityEngine.Time.frameCount
                || __instance != Player.m_localPlayer)
                return;
            // The stored shared name is localized before it replaces $1 in the template.
            string name = Localization.instance.Localize(s_refusedItemName);
            __instance.Message(MessageHud.MessageType.Center,
                Text("tag_weaponcrate_need_unequipped_bal", "Carry an unequipped $1 to place it")
                    .Replace("$1", name));
        }

        /// <summary>
        ///   Saves the look of a freshly placed armor display on its ZDO, on the
        /// placer's client only.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
        [HarmonyPrefix]
        private static void MakePiece_Prefix(ItemDrop __instance, bool sendRPC)
        {
            try
            {
                // Only worn-type items on a display prefab, made with sendRPC, get their look
                // saved.
                if (!sendRPC || !IsDisplayPrefab(__instance)
                    || __instance.m_itemData == null
                    || __instance.m_itemData.m_shared == null
                    || !ArmorRig.IsWornType(__instance.m_itemData.m_shared.m_itemType))
                    return;

                Player player = Player.m_localPlayer;
                ZNetView nview = __instance.m_nview;
                // Requires a valid net view owned by this client, so only the owner writes the
                // ZDO.
                if (player == null || nview == null || !nview.IsValid() || !nview.IsOwner())
                    return;
                Piece piece = player.GetSelectedPiece();
                // Matching prefab names tie this ItemDrop to the piece the local player has
                // selected, so other MakePiece calls on this client are ignored.
                if (piece == null
                    || Utils.GetPrefabName(piece.gameObject) != Utils.GetPrefabName(__instance.gameObject))
                    return;

                // As a prefix, this runs before MakePiece_Postfix replaces the display's item data
                // with the paid copy.
                ArmorRig.SaveLook(nview.GetZDO());
            }
            catch (Exception e)
            {
                Debug.LogWarning(Launch.projectName
                    + " Saving the armor display's pose failed: " + e);
            }
        }

        /// <summary>
        ///   Pays the display's cost with the exact items from the placer's inventory
        /// and stores them on the display. Any failure puts everything back.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
        [HarmonyPostfix]
        private static void MakePiece_Postfix(ItemDrop __instance, bool sendRPC)
        {
            try
            {
                // s_placementInProgress drops any call that arrives while a payment is being
                // stored.
                if (!sendRPC || !IsDisplayPrefab(__instance) || s_placementInProgress)
                    return;

                Player player = Player.m_localPlayer;
                ZNetView nview = __instance.m_nview;
                // Same owner and selected-piece tests as the prefix, so only the placer's client
                // pays.
                if (player == null || nview == null || !nview.IsValid() || !nview.IsOwner())
                    return;
                Piece piece = player.GetSelectedPiece();
                if (piece == null
                    || Utils.GetPrefabName(piece.gameObject) != Utils.GetPrefabName(__instance.gameObject))
                    return;

                // Any array still swapped from an earlier placement is put back before the cost is
                // read, so CostOf sees the real requirements.
                RestoreResources();
                Piece.Requirement requirement = CostOf(piece);
                if (!Launch.ForceCostToSelf || requirement == null
                    || player.m_noPlacementCost
                    || FreeBuild(piece))
                    return;
                if (requirement.m_resItem == null || requirement.m_resItem.m_itemData == null
                    || requirement.m_resItem.m_itemData.m_shared == null)
                    return;
                // A display that already stores items is not charged again.
                if (StoredCount(__instance) > 0)
                    return;

                Inventory inv = player.GetInventory();
                List<ItemDrop.ItemData> candidates = Candidates(
                    inv, requirement.m_resItem.m_itemData.m_shared.m_name);
                int available = 0;
                foreach (ItemDrop.ItemData item in candidates)
                    available += item.m_stack;
                // A shortfall here leaves the display placed but unpaid, with the requirement
                // array unswapped and nothing taken from the inventory.
                if (available < requirement.m_amount)
                {
                    Debug.LogWarning(Launch.projectName
                        + " Display placement had insufficient inventory; not changing the build cost");
                    return;
                }

                // Single copies, exactly as many as the cost asks for.
                List<ItemDrop.ItemData> sources = new List<ItemDrop.ItemData>();
                List<ItemDrop.ItemData> stored = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in candidates)
                {
                    // Each candidate is split into single copies until the cost is met, and
                    // sources[i] is the stack that stored[i] came from. Example: a cost of 3 with
                    // stack A of 2 and stack B of 5 gives sources [A, A, B] and three one-item
                    // clones; after removal B holds 4.
                    for (int i = 0; i < item.m_stack && stored.Count < requirement.m_amount; i++)
                    {
                        ItemDrop.ItemData copy = item.Clone();
                        copy.m_stack = 1;
                        copy.m_equipped = false;
                        sources.Add(item);
                        stored.Add(copy);
                    }
                    if (stored.Count == requirement.m_amount)
                        break;
                }
                // Clone of the display's original item data, used to restore it if storing fails.
                ItemDrop.ItemData previous = __instance.m_itemData.Clone();
                s_placementInProgress = true;
                int removed = 0;
                try
                {
                    // RemoveItem takes one from the source stack on each pass. removed counts the
                    // successes, so a rollback re-adds exactly that many clones.
                    foreach (ItemDrop.ItemData item in sources)
                    {
                        inv.RemoveItem(item, 1);
                        removed++;
                    }
                    // Storing happens only after every removal has succeeded.
                    Store(__instance, stored);
                    s_swappedPiece = piece;
                    // The selected piece's requirements stay empty until RestoreResources runs,
                    // either from the UpdatePlacement finalizer or from the next payment.
                    s_swappedResources = piece.m_resources;
                    piece.m_resources = NoResources;
                    Launch.Log("Stored " + stored.Count + " exact item(s) on "
                        + __instance.name);
                }
                catch
                {
                    try
                    {
                        // Rollback first clears the count and rewrites the original item data, so
                        // the display stores nothing and keeps its original item.
                        ZDO zdo = nview.GetZDO();
                        zdo.Set(StoredCountKey, 0, false);
                        __instance.m_itemData = previous;
                        ItemDrop.SaveToZDO(previous, zdo);
                    }
                    catch (Exception cleanup)
                    {
                        Debug.LogError(Launch.projectName
                            + " Display rollback could not clear its ZDO: " + cleanup);
                        // A failure here rethrows the cleanup exception at once, before any item
                        // is re-added to the inventory.
                        throw;
                    }
                    // Clones are re-added in order. stored[i] matches the i-th removal, so only
                    // the removed items come back.
                    for (int i = 0; i < removed; i++)
                    {
                        try { inv.AddItem(stored[i]); }
                        catch (Exception restore)
                        {
                            Debug.LogError(Launch.projectName
                                + " Inventory rollback failed: " + restore);
                        }
                    }
                    Debug.LogError(Launch.projectName
                        + " Display placement transaction rolled back; inspect logs before placing again.");
                    // The original exception goes on to the outer handler, which calls
                    // RestoreResources and logs a warning.
                    throw;
                }
                finally
                {
                    // Cleared on success and failure alike.
                    s_placementInProgress = false;
                }
            }
            catch (Exception e)
            {
                RestoreResources();
                Debug.LogWarning(Launch.projectName + " Display placement failed: " + e);
            }
        }

        /// <summary>
        ///   Restore the swapped requirement array once placement is done, even when
        /// an exception escapes it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyFinalizer]
        private static void UpdatePlacement_Finalizer()
        {
            // A finalizer runs whether or not UpdatePlacement threw, so a swap made during that
            // update is undone at its end.
            if (s_swappedPiece != null)
                RestoreResources();
        }

        private static void RestoreResources()
        {
            // The array is put back only on the recorded piece. Both fields are cleared either
            // way, so a second call does nothing.
            if (s_swappedPiece != null)
                s_swappedPiece.m_resources = s_swappedResources;
            s_swappedPiece = null;
            s_swappedResources = null;
        }

        /// <summary>
        ///   The first item becomes the display's own item data; every further copy
        /// is saved under its own extra key.
        /// </summary>
        private static void Store(ItemDrop display, List<ItemDrop.ItemData> items)
        {
            ZDO zdo = display.m_nview.GetZDO();
            // An empty list writes nothing and leaves StoredCount at its current value.
            if (items.Count == 0)
                return;
            ItemDrop.ItemData first = items[0];
            // The first copy takes over the display's drop prefab, then replaces the display's
            // item data and is written to the ZDO's standard item fields.
            first.m_dropPrefab = display.m_itemData.m_dropPrefab;
            display.m_itemData = first;
            ItemDrop.SaveToZDO(first, zdo);
            // Extras go under ExtraKey(i - 1): with three copies, items[1] and items[2] land at
            // extra keys 0 and 1, and the count becomes 3.
            for (int i = 1; i < items.Count; i++)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(ItemVersion);
                items[i].Save(pkg);
                zdo.Set(ExtraKey(i - 1), pkg.GetArray());
            }
            zdo.Set(StoredCountKey, items.Count);
            // The display's quality follows the first stored copy.
            display.SetQuality(first.m_quality);
        }

        private static int StoredCount(ItemDrop display)
        {
            // A null display or an invalid view counts as storing nothing.
            if (display == null || display.m_nview == null || !display.m_nview.IsValid())
                return 0;
            return display.m_nview.GetZDO().GetInt(StoredCountKey, 0);
        }

        private static ItemDrop.ItemData LoadStored(ItemDrop display, int index)
        {
            // A fresh copy of the item prefab named like the display serves as the template; a
            // display with no matching item prefab yields null.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(
                Utils.GetPrefabName(display.gameObject));
            if (prefab == null)
                return null;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ZDO zdo = display.m_nview.GetZDO();
            // Index 0 is the display's own item data; any other index reads the byte array under
            // ExtraKey(index - 1).
            if (index == 0)
            {
                ItemDrop.LoadFromZDO(item, zdo);
                return item;
            }
            byte[] data = zdo.GetByteArray(ExtraKey(index - 1), null);
            // A missing array, or one of two bytes or fewer, is treated as absent.
            if (data == null || data.Length <= 2)
                return null;
            ZPackage pkg = new ZPackage(data);
            // The leading byte written by Store selects the load format.
            Version.Item version = (Version.Item)pkg.ReadByte();
            ItemDrop.ItemData.Load(pkg, item, version);
            return item;
        }

        private static int ExtraKey(int i)
        {
            // Stable hashes keep these keys the same across clients and sessions.
            return StringExtensionMethods.GetStableHashCode("BraviNia_extra" + i);
        }

        /// <summary>
        ///   Dismantling a display drops every stored copy with its own quality and
        /// data instead of the vanilla refund.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "DropResources")]
        [HarmonyPrefix]
        private static bool DropResources_Prefix(Piece __instance)
        {
            try
            {
                // Pieces that are not displays, or that store nothing, fall through to the vanilla
                // refund.
                ItemDrop drop = __instance.GetComponent<ItemDrop>();
                int stored = StoredCount(drop);
                if (!IsDisplayPrefab(__instance) || stored <= 0)
                    return true;
                ZNetView nview = drop.m_nview;
                // A client that does not own the ZDO drops nothing and also skips the vanilla
                // refund.
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                    return false;
                List<ItemDrop.ItemData> loaded = new List<ItemDrop.ItemData>(stored);
                // Counts above 100 are refused without dropping anything.
                if (stored > 100)
                {
                    Debug.LogError(Launch.projectName + " Suspicious stored count " + stored);
                    return false;
                }
                // Every copy is loaded before anything drops, so one missing copy aborts the
                // refund with the count still set.
                for (int i = 0; i < stored; i++)
                {
                    ItemDrop.ItemData item = LoadStored(drop, i);
                    if (item == null)
                    {
                        Debug.LogError(Launch.projectName + " Missing stored display item " + i);
                        return false;
                    }
                    // Each copy is reset to a single unequipped item, as it was stored.
                    item.m_stack = 1;
                    item.m_equipped = false;
                    loaded.Add(item);
                }
                // The count is cleared before dropping, so a later call on the same ZDO finds a
                // count of 0.
                nview.GetZDO().Set(StoredCountKey, 0);
                // Drops appear above the piece at its refund height offset, one item per copy.
                Vector3 pos = __instance.transform.position
                    + Vector3.up * __instance.m_returnResourceHeightOffset;
                foreach (ItemDrop.ItemData item in loaded)
                    ItemDrop.DropItem(item, 1, pos, Quaternion.identity);
                return false;
            }
            catch (Exception e)
            {
                // Any exception also suppresses the vanilla refund.
                Debug.LogError(Launch.projectName
                    + " Display refund failed (vanilla fallback suppressed to prevent duplicates): " + e);
                return false;
            }
        }

        /// <summary>
        ///   Gives a placed display a box collider on the piece layer: from its
        /// renderer bounds when it has no collider, or around a mesh collider whose
        /// mesh is missing or unreadable.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
        [HarmonyPostfix]
        private static void MakePiece_Colliders(ItemDrop __instance)
        {
            try
            {
                // Runs on every MakePiece of a display, on any client with a valid view.
                ZNetView nv = __instance.m_nview;
                if (!IsDisplayPrefab(__instance)
                    || nv == null || !nv.IsValid())
                    return;

                const string navBoxName = "WeaponCrateNavBox";
                // A child named like the helper box means this display was already handled, so
                // repeated calls add no second box.
                if (ItemUtils.FindChildRecursiveByName(__instance.transform, navBoxName) != null)
                    return;
                int pieceLayer = LayerMask.NameToLayer("piece");
                // Only the first collider found in the hierarchy is examined.
                UnityEngine.Collider c = __instance.GetComponentInChildren<UnityEngine.Collider>();
                if (c == null)
                {
                    // With no collider, the union of enabled, non-particle renderer bounds is
                    // measured in world space and then turned into the display's local space.
                    Bounds bounds = default(Bounds);
                    bool any = false;
                    foreach (Renderer r in __instance.GetComponentsInChildren<Renderer>())
                    {
                        if (r is ParticleSystemRenderer || !r.enabled)
                            continue;
                        if (!any)
                        {
                            bounds = r.bounds;
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(r.bounds);
                        }
                    }
                    // Without any such renderer, no box is added.
                    if (any)
                        AddBox(__instance.transform, __instance.transform.InverseTransformPoint(bounds.center),
                            __instance.transform.InverseTransformVector(bounds.size), pieceLayer);
                    return;
                }

                MeshCollider mesh = c as MeshCollider;
                // A mesh collider with a missing or unreadable mesh is moved to the item layer.
                // When a mesh exists, a box built from its local bounds is added on the piece
                // layer under the collider's transform.
                if (mesh != null && (mesh.sharedMesh == null || !mesh.sharedMesh.isReadable))
                {
                    c.gameObject.layer = LayerMask.NameToLayer("item");
                    if (mesh.sharedMesh != null)
                    {
                        Bounds bounds = mesh.sharedMesh.bounds;
                        AddBox(c.transform, bounds.center, bounds.size, pieceLayer);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(Launch.projectName + " Display collider setup failed: " + e);
            }
        }

        private static void AddBox(Transform parent, Vector3 center, Vector3 size, int layer)
        {
            // SetParent with worldPositionStays false keeps the box at the parent's origin, so its
            // center and size are read in the parent's local space.
            GameObject box = new GameObject("WeaponCrateNavBox");
            box.layer = layer;
            box.transform.SetParent(parent, false);
            BoxCollider collider = box.AddComponent<BoxCollider>();
            collider.center = center;
            // Each axis is made positive and at least 0.05. An inverse-transformed size can come
            // out negative under rotation or mirrored scale, and a flat renderer would otherwise
            // give a zero-thick box.
            collider.size = new Vector3(Mathf.Max(Mathf.Abs(size.x), 0.05f),
                Mathf.Max(Mathf.Abs(size.y), 0.05f),
                Mathf.Max(Mathf.Abs(size.z), 0.05f));
        }

        /// <summary>A placed display carries no loot beam.</summary>
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Start_Postfix(ItemDrop __instance)
        {
            // IsPlacedDisplay, not just the marker, decides here, so a display lying as a loose
            // item keeps its beam.
            if (IsPlacedDisplay(__instance))
                RemoveLootBeam(__instance);
        }

        /// <summary>Removes the loot beam again when the display is placed.</summary>
        [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void MakePiece_RemoveBeam(ItemDrop __instance)
        {
            // Priority.Last lets this run after other MakePiece postfixes. The marker alone
            // suffices here because the item is being made a piece.
            if (IsDisplayPrefab(__instance))
                RemoveLootBeam(__instance);
        }

        private static void RemoveLootBeam(ItemDrop drop)
        {
            // The component is looked up by type name, so nothing changes when no component of
            // that name is present.
            Component beam = drop.GetComponent("LootBeam");
            if (beam == null)
                return;
            // The beam's own object is destroyed first, then the component.
            try
            {
                // The private _beam field is read by reflection. If the field does not exist, the
                // value is null and only the component is destroyed.
                object value = HarmonyLib.AccessTools.Field(beam.GetType(), "_beam")?.GetValue(beam);
                UnityEngine.Object light = value as UnityEngine.GameObject;
                if (light != null)
                    UnityEngine.Object.Destroy(light);
            }
            catch (Exception e)
            {
                // A failure reading the field is logged, and the component is still destroyed.
                Launch.Log("Loot beam object not read: " + e.Message);
            }
            UnityEngine.Object.Destroy(beam);
        }

        /// <summary>No highlight while the weapon crate's build table is selected.</summary>
        [HarmonyPatch(typeof(WearNTear), "Highlight")]
        [HarmonyPrefix]
        private static bool Highlight_Prefix()
        {
            Player local = Player.m_localPlayer;
            // Highlighting is skipped on every WearNTear while the local player's build table is
            // the crate table; with no player or no table it runs as usual.
            return local == null || WeaponCrateBuilder.CrateTable == null
                || local.m_buildPieces != WeaponCrateBuilder.CrateTable;
        }

        /// <summary>
        ///   Taking a placed display respects wards, and is refused while the display
        /// holds more than one item: those are removed with the Weapon Crate.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Interact")]
        [HarmonyPrefix]
        private static bool Interact_Prefix(ItemDrop __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Repeat presses, and anything that is not a placed display, use the vanilla
            // interaction.
            if (repeat || !IsPlacedDisplay(__instance))
                return true;
            // Inside a ward without access, the pickup is refused with the standard private-zone
            // message.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
            {
                character.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                __result = false;
                return false;
            }
            // With one stored copy, the display's own item data is that copy, so the vanilla
            // pickup goes ahead; with more copies the pickup is refused.
            if (StoredCount(__instance) > 1)
            {
                character.Message(MessageHud.MessageType.Center, Text("tag_weaponcrate_use_crate_bal", "Remove it with the Weapon Crate"));
                __result = false;
                return false;
            }
            return true;
        }

        private static string Text(string key, string english)
        {
            // A result that is empty or still contains the key is treated as untranslated, and the
            // English text is used.
            string localized = Localization.instance.Localize("$" + key);
            return string.IsNullOrEmpty(localized) || localized.Contains(key) ? english : localized;
        }
    }

    /// <summary>
    ///   Lets a display be placed on a piece that gives no support, for the length
    /// of the ghost update only.
    /// </summary>
    [HarmonyPatch]
    public static class StackDisplays
    {
        /// <summary>
        /// WearNTear whose m_supports was switched on for the current ghost update; null when none
        /// was.
        /// </summary>
        private static WearNTear s_opened;

        /// <summary>Temporarily turns on support for the piece under the display ghost.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPrefix]
        private static void UpdatePlacementGhost_Prefix(Player __instance)
        {
            // Cleared first, so the finalizer only reverts a piece opened in this update.
            s_opened = null;
            try
            {
                GameObject ghost = __instance.m_placementGhost;
                if (__instance != Player.m_localPlayer || ghost == null
                    || ghost.GetComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>() == null)
                    return;
                Piece ghostPiece = ghost.GetComponent<Piece>();
                // The water argument is true when the ghost piece is a water piece or forbids
                // water.
                bool water = ghostPiece != null && (ghostPiece.m_waterPiece || ghostPiece.m_noInWater);
                Vector3 point; Vector3 normal; Piece piece; Heightmap heightmap; Collider waterSurface;
                // Nothing changes unless the ray hits a piece.
                if (!__instance.PieceRayTest(out point, out normal, out piece, out heightmap, out waterSurface, water)
                    || piece == null)
                    return;
                WearNTear support = piece.GetComponent<WearNTear>();
                // Only a non-supporting piece is switched and recorded. One that already supports
                // is left alone, so the finalizer never turns off support it did not add.
                if (support != null && !support.m_supports)
                {
                    support.m_supports = true;
                    s_opened = support;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(Launch.projectName + " Display stacking check failed: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyFinalizer]
        private static void UpdatePlacementGhost_Finalizer()
        {
            // A finalizer runs even when the ghost update throws, so the support flag goes back to
            // false after every update that raised it.
            if (s_opened != null)
            {
                s_opened.m_supports = false;
                s_opened = null;
            }
        }
    }
}
