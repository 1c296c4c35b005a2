/*
 * Turns weapon and armor item prefabs from the ObjectDB into buildable pieces listed in the weapon
 * crate item's PieceTable. BuildWeaponCratePieces first resolves that table and a template prefab
 * carrying both Piece and WearNTear. It then puts a copy of the hammer's repair piece first in the
 * table and scans every ObjectDB item. Each candidate passes IsCandidatePrefab, gets its Piece and
 * WearNTear set up by PrepareBuildPiece, is categorized, and is appended unless a piece of that
 * name is already listed. Manually included names go through the same steps afterwards. The static
 * fields keep the table and the repair copy between calls, so a repeated run reuses one repair
 * object and adds nothing already present.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static BraviNia.WeaponCrateRotatePatch;

namespace BraviNia
{
    public sealed class WeaponCrateBuilder
    {
        /// <summary>
        /// Name of the child looked up on the template prefab; the transform found, or null, is
        /// handed to ItemVfxApplier for every prepared item.
        /// </summary>
        private const string SparklesChildName = "fx_ItemSparkles";
        /// <summary>
        /// Set only after both the crate table and the template resolve, so it stays at its
        /// previous value when either lookup fails.
        /// </summary>
        public static PieceTable CrateTable;
        /// <summary>
        /// Passed to ColliderSanitizer for every prepared piece; with false, readable mesh
        /// colliders survive sanitizing.
        /// </summary>
        private const bool RemoveAllMeshColliders = false;
        private const string RepairName = "WeaponCrate_repair_bal";
        /// <summary>
        /// Inactive holder object that parents the repair copy and is kept across scene loads.
        /// </summary>
        private static GameObject s_repairRoot;
        /// <summary>
        /// The single repair clone; once created, later calls reuse it instead of cloning again.
        /// </summary>
        private static GameObject s_repair;

        public void BuildWeaponCratePieces()
        {
            if (!Launch.IsObjectDBValid()) return;

            ObjectDB db = ObjectDB.instance;
            if (db == null) return;

            PieceTable crateTable;
            // Any failure here returns before CrateTable or any piece is touched.
            if (!TryGetCratePieceTable(db, Launch.WeaponCratePrefabName, out crateTable)) return;

            GameObject templateGo;
            Piece templatePiece;
            WearNTear templateWnt;
            // A template is required because every prepared piece copies its Piece and WearNTear
            // settings from it.
            if (!TryResolveTemplateAll(Launch.TemplatePrefabName, out templateGo, out templatePiece, out templateWnt)) return;

            CrateTable = crateTable;
            crateTable.m_canRemovePieces = false;
            crateTable.m_canRemoveFeasts = true;

            // May be null when the template lacks the sparkles child; it is passed on either way.
            Transform templateSparkles = ItemUtils.FindChildRecursiveByName(templateGo.transform, SparklesChildName);
            if (crateTable.m_pieces == null) crateTable.m_pieces = new List<GameObject>();
            // Runs before items are added; the repair copy is inserted at index 0, so it stays
            // first in the table.
            AddRepairPiece(db, crateTable);

            HashSet<string> exclude      = ToSet(Launch.ManualExclude);
            HashSet<string> includeWeps  = ToSet(Launch.ManualIncludeWeapons);
            HashSet<string> includeArmor = ToSet(Launch.ManualIncludeArmors);

            int addedCountWeapons = 0;
            int addedCountArmors  = 0;
            int skippedNoIcon     = 0;
            int skippedNoVisual   = 0;

            // Index of every prefab in the ObjectDB, so a copy can be matched to its base item.
            Dictionary<string, GameObject> itemsByName = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            // On duplicate names the first prefab in ObjectDB order is the one indexed.
            foreach (GameObject go in db.m_items)
                if (go != null && !itemsByName.ContainsKey(go.name)) itemsByName[go.name] = go;

            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];

                // The skip counters go by ref, so skips from the scan and from both manual lists
                // add into the same totals.
                if (!IsCandidatePrefab(prefab, exclude, out ItemDrop drop, out bool isWeapon, out bool isArmor,
                                       ref skippedNoIcon, ref skippedNoVisual))
                    continue;

                // If an item type counts as both weapon and armor, the weapon category is chosen.
                Piece.PieceCategory cat = isWeapon ? Launch.WeaponCategory : Launch.ArmorCategory;
                if (!PrepareBuildPiece(prefab, drop, templatePiece, templateWnt, templateSparkles, cat)) continue;
                // Categories are assigned even to copies that the next check keeps out of the
                // table.
                CrateCategories.Assign(prefab, drop, isWeapon);

                // A copy of a shipped item stays prepared as a piece, but is left out of the build table.
                if (IsGameCopy(prefab, drop, itemsByName)) continue;

                // Returns false when the name is already listed, so a repeated run neither
                // duplicates entries nor counts them again.
                if (EnsureInPieceTable(crateTable, prefab))
                {
                    if (isWeapon) addedCountWeapons++;
                    else addedCountArmors++;
                }
            }

            // Manual lists apply the list's category regardless of item type, but
            // IsCandidatePrefab still requires a weapon or armor type.
            addedCountWeapons += AddManualList(db, crateTable, includeWeps, exclude, templatePiece, templateWnt, templateSparkles,
                                               Launch.WeaponCategory, ref skippedNoIcon, ref skippedNoVisual);
            addedCountArmors  += AddManualList(db, crateTable, includeArmor, exclude, templatePiece, templateWnt, templateSparkles,
                                              Launch.ArmorCategory, ref skippedNoIcon, ref skippedNoVisual);

            CrateCategories.LogSummary();
            Debug.Log(Launch.projectName + $" WeaponCrate pieces ensured. Weapons={addedCountWeapons} Armors={addedCountArmors} " +
                      $"Skipped(NoIcon)={skippedNoIcon} Skipped(NoVisual)={skippedNoVisual}");
        }

        private static bool PrepareBuildPiece(GameObject prefab, ItemDrop drop,
                                      Piece templatePiece, WearNTear templateWnt, Transform templateSparkles,
                                      Piece.PieceCategory category)
        {
            // A prefab without a visual root is rejected here without touching either skip
            // counter.
            GameObject visualRoot = ItemUtils.PickVisualRoot(prefab);
            if (visualRoot == null) return false;

            if (Launch.RequireAttachChild)
            {
                // With RequireAttachChild set, items lacking an "attach" child anywhere in their
                // hierarchy are rejected before any component is added.
                Transform attach = ItemUtils.FindChildRecursiveByName(prefab.transform, "attach");
                if (attach == null)
                {
                    if (Launch.DebugLog)
                        Debug.LogWarning(Launch.projectName + " attach not present on " + prefab.name);
                    return false;
                }
            }

            // Colliders are sanitized before the Piece is set up; with RemoveAllMeshColliders false,
            // readable mesh colliders are kept.
            ColliderSanitizer.SanitizeForBuildPiece(visualRoot, RemoveAllMeshColliders, Launch.DebugLog, Launch.projectName);

            // --- Piece ---
            Piece p = prefab.GetComponent<Piece>();
            // An existing Piece is reused, so a rerun overwrites its settings in place instead of
            // stacking components.
            if (p == null) p = prefab.AddComponent<Piece>();

            // Template settings are copied first; the category, icon, name and description set
            // below overwrite what the copy brought in.
            PieceNTearSetter.CopyPieceSettings(drop, p, templatePiece);
            p.m_category = category;

            p.m_icon = ItemUtils.SafeFirstIcon(drop);
            p.m_name = drop.m_itemData.m_shared.m_name;
            p.m_description = drop.m_itemData.m_shared.m_description;

            // Makes the piece cost the item itself, looked up by prefab name, in the amount
            // CostAmount.
            if (Launch.ForceCostToSelf)
                PieceNTearSetter.SetSingleRequirement(p, prefab.name, Launch.CostAmount, 0, true);

            // --- WearNTear ---
            WearNTear w = prefab.GetComponent<WearNTear>();
            if (w == null) w = prefab.AddComponent<WearNTear>();

            PieceNTearSetter.CopyWearNTearSettings(w, templateWnt);
            // Wear settings are copied from the template, then support wear is turned on and the
            // piece is marked as giving no support.
            w.m_noSupportWear = false;
            w.m_supports = false;

            // All three wear states point at the same visual root, so the model looks the same
            // however damaged the piece is.
            w.m_new    = visualRoot;
            w.m_worn   = visualRoot;
            w.m_broken = visualRoot;

            // The marker is added once; later runs find it and skip adding another.
            if (prefab.GetComponent<WeaponCratePieceMarker>() == null)
                prefab.AddComponent<WeaponCratePieceMarker>();

            GameObject disabledCandidate = ItemVfxApplier.ApplySparklesAndCleanRoot(
                prefab, templateSparkles, Launch.DebugLog, Launch.projectName);
            // Only overwritten when a candidate is returned; otherwise the item's existing
            // disabled object stays.
            if (disabledCandidate != null) drop.m_pieceDisabledObj = disabledCandidate;

            // Tries "equiped", then "equipped", then "effects"; the first child found becomes the
            // enabled object.
            GameObject enabledCandidate = FindEnabledObjectCandidate(prefab);
            if (enabledCandidate != null) drop.m_pieceEnableObj = enabledCandidate;

            if (Launch.DebugLog) Debug.Log(Launch.projectName + " Prepared build piece: " + prefab.name + " visual=" + visualRoot.name);
            return true;
        }

        /// <summary>
        /// On a false result drop can still hold the ItemDrop when the rejection came after it was
        /// found, so callers use drop only when true is returned.
        /// </summary>
        private static bool IsCandidatePrefab(GameObject prefab, HashSet<string> exclude,
                                              out ItemDrop drop, out bool isWeapon, out bool isArmor,
                                              ref int skippedNoIcon, ref int skippedNoVisual)
        {
            drop = null;
            isWeapon = false;
            isArmor = false;

            if (prefab == null) return false;
            if (exclude != null && exclude.Contains(prefab.name)) return false;

            drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;

            ItemDrop.ItemData.ItemType t = drop.m_itemData.m_shared.m_itemType;
            isWeapon = ItemUtils.IsWeaponType(t, Launch.ShieldsAreWeapons);
            isArmor  = ItemUtils.IsArmorType(t, Launch.ShieldsAreWeapons);

            // Icon is checked before visual, so an item lacking both is counted once, under
            // NoIcon.
            if (!isWeapon && !isArmor) return false;

            if (!ItemUtils.HasAnyIcon(drop)) { skippedNoIcon++; return false; }
            if (!ItemUtils.HasUsableVisual(prefab)) { skippedNoVisual++; return false; }

            return true;
        }

        private static int AddManualList(ObjectDB db, PieceTable table, HashSet<string> names, HashSet<string> exclude,
                                 Piece templatePiece, WearNTear templateWnt, Transform templateSparkles,
                                 Piece.PieceCategory category,
                                 ref int skippedNoIcon, ref int skippedNoVisual)
        {
            // A null or empty list adds nothing and leaves the counters unchanged.
            if (names == null || names.Count == 0) return 0;

            int added = 0;
            foreach (string n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                // Exclusion wins over manual inclusion for the same name.
                if (exclude != null && exclude.Contains(n)) continue;

                // Linear search of the ObjectDB per name; a name with no match is logged and
                // skipped.
                GameObject prefab = db.m_items.Find(x => x != null && x.name == n);
                if (prefab == null)
                {
                    Debug.LogWarning(Launch.projectName + " Manual include not found: " + n);
                    continue;
                }

                // Null is passed as the exclude set because exclusion was already checked above.
                if (!IsCandidatePrefab(prefab, null, out ItemDrop drop, out bool isWeapon, out bool isArmor,
                                       ref skippedNoIcon, ref skippedNoVisual))
                    continue;

                if (!PrepareBuildPiece(prefab, drop, templatePiece, templateWnt, templateSparkles, category))
                    continue;

                // The weapon flag comes from which list the name was in, not from the item's own
                // type.
                CrateCategories.Assign(prefab, drop, category == Launch.WeaponCategory);

                if (EnsureInPieceTable(table, prefab)) added++;
            }

            return added;
        }

        /// <summary>
        /// Matches by name, not by reference, and ignores null entries; the table must already have
        /// a non-null list.
        /// </summary>
        private static bool EnsureInPieceTable(PieceTable table, GameObject prefab)
        {
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject cur = table.m_pieces[i];
                if (cur != null && cur.name == prefab.name) return false;
            }
            table.m_pieces.Add(prefab);
            return true;
        }

        private static bool TryGetCratePieceTable(ObjectDB db, string cratePrefabName, out PieceTable table)
        {
            table = null;

            if (string.IsNullOrEmpty(cratePrefabName)) return false;

            // The crate is found by exact prefab name in the ObjectDB item list.
            GameObject crate = db.m_items.Find(x => x != null && x.name == cratePrefabName);
            if (crate == null)
            {
                Debug.LogWarning(Launch.projectName + " Weapon crate prefab not found in ObjectDB: " + cratePrefabName);
                return false;
            }

            ItemDrop drop = crate.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Debug.LogWarning(Launch.projectName + " Weapon crate ItemDrop/shared missing: " + cratePrefabName);
                return false;
            }

            // The crate's build table is its m_buildPieces; an item without one cannot host
            // pieces, so the build stops.
            table = drop.m_itemData.m_shared.m_buildPieces;
            if (table == null)
            {
                Debug.LogWarning(Launch.projectName + " Weapon crate has no PieceTable (m_buildPieces null): " + cratePrefabName);
                return false;
            }

            // Ensures later code can add to the list without a null check.
            if (table.m_pieces == null) table.m_pieces = new List<GameObject>();
            return true;
        }

        private static GameObject FindEnabledObjectCandidate(GameObject prefab)
        {
            if (prefab == null) return null;

            Transform t = ItemUtils.FindChildRecursiveByName(prefab.transform, "equiped");
            if (t == null) t = ItemUtils.FindChildRecursiveByName(prefab.transform, "equipped");
            if (t == null) t = ItemUtils.FindChildRecursiveByName(prefab.transform, "effects");

            return t != null ? t.gameObject : null;
        }

        /// <summary>
        /// Tries ObjectDB.GetItemPrefab, then a name search of ObjectDB.m_items, then
        /// ZNetScene.GetPrefab, and returns the first hit or null.
        /// </summary>
        private static GameObject FindPrefabAny(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (ObjectDB.instance != null)
            {
                GameObject g = ObjectDB.instance.GetItemPrefab(name);
                if (g != null) return g;

                GameObject g2 = ObjectDB.instance.m_items.Find(x => x != null && x.name == name);
                if (g2 != null) return g2;
            }

            if (ZNetScene.instance != null)
            {
                GameObject g3 = ZNetScene.instance.GetPrefab(name);
                if (g3 != null) return g3;
            }

            return null;
        }

        private static bool TryResolveTemplateAll(string requestedName, out GameObject templateGo, out Piece templatePiece, out WearNTear templateWnt)
        {
            templateGo = null;
            templatePiece = null;
            templateWnt = null;

            // The requested name is tried first, then fixed fallbacks; a null or empty requested
            // name is simply skipped.
            string[] candidates = new string[]
            {
                requestedName,
                "piece_chest_wood",
                "wood_wall",
                "wood_floor",
                "piece_chest"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string n = candidates[i];
                if (string.IsNullOrEmpty(n)) continue;

                GameObject go = FindPrefabAny(n);
                if (go == null) continue;

                Piece p = go.GetComponent<Piece>();
                WearNTear w = go.GetComponent<WearNTear>();

                // A prefab with only one of the two components is passed over and the next
                // candidate is tried.
                if (p != null && w != null)
                {
                    templateGo = go;
                    templatePiece = p;
                    templateWnt = w;

                    if (Launch.DebugLog) Debug.Log(Launch.projectName + " Template resolved: " + go.name);
                    return true;
                }
            }

            Debug.LogWarning(Launch.projectName + " Could not resolve template Piece+WearNTear. Requested=" + requestedName);
            return false;
        }

        /// <summary>
        /// Uses ordinal comparison, drops null or empty entries and collapses duplicates; a null
        /// array gives an empty set.
        /// </summary>
        private static HashSet<string> ToSet(string[] arr)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (arr == null) return set;

            for (int i = 0; i < arr.Length; i++)
            {
                string x = arr[i];
                if (string.IsNullOrEmpty(x)) continue;
                set.Add(x);
            }
            return set;
        }

        // Copy the Hammer's repair piece into the crate table; the crate's
        // first icon replaces the repair icon when it is found.
        private static void AddRepairPiece(ObjectDB db, PieceTable table)
        {
            // Removes every repair-flagged piece except this class's own copy, so the table ends
            // with at most one repair entry.
            table.m_pieces.RemoveAll(go => go != null && go != s_repair
                && go.GetComponent<Piece>() != null && go.GetComponent<Piece>().m_repairPiece);

            // The clone is built only once per session; later calls just refresh its icon and
            // placement.
            if (s_repair == null)
            {
                GameObject hammer = db.GetItemPrefab("Hammer");
                ItemDrop hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
                PieceTable hammerTable = hammerDrop != null ? hammerDrop.m_itemData.m_shared.m_buildPieces : null;

                GameObject source = null;
                if (hammerTable != null && hammerTable.m_pieces != null)
                {
                    foreach (GameObject go in hammerTable.m_pieces)
                    {
                        Piece pp = go != null ? go.GetComponent<Piece>() : null;
                        // The first repair-flagged piece in the hammer's table becomes the source.
                        if (pp != null && pp.m_repairPiece) { source = go; break; }
                    }
                }
                if (source == null)
                {
                    Debug.LogWarning(Launch.projectName + " Repair piece not added: no repair piece in the hammer's build table");
                    return;
                }

                if (s_repairRoot == null)
                {
                    // The parent is made inactive before the clone is created under it, so the
                    // clone never runs as a live scene object and survives scene loads.
                    s_repairRoot = new GameObject("WeaponCrateRepairPrefab");
                    s_repairRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_repairRoot);
                }
                s_repair = UnityEngine.Object.Instantiate(source, s_repairRoot.transform, false);
                s_repair.name = RepairName;
                // The clone's m_usage is set to zero after copying.
                s_repair.GetComponent<Piece>().m_usage = 0;
            }

            GameObject crate = db.GetItemPrefab(Launch.WeaponCratePrefabName);
            ItemDrop crateDrop = crate != null ? crate.GetComponent<ItemDrop>() : null;
            // Uses the crate's first icon; with no icons the repair copy keeps the icon it was
            // cloned with.
            Sprite crateIcon = (crateDrop != null && crateDrop.m_itemData.m_shared.m_icons != null
                && crateDrop.m_itemData.m_shared.m_icons.Length > 0) ? crateDrop.m_itemData.m_shared.m_icons[0] : null;

            Piece p = s_repair.GetComponent<Piece>();
            if (crateIcon != null)
            {
                p.m_icon = crateIcon;
            }

            // Checks by reference, so the copy is inserted once even when the build runs again.
            if (!table.m_pieces.Contains(s_repair))
            {
                table.m_pieces.Insert(0, s_repair);
                Launch.Log("Repair piece added to the crate (copy of the hammer's"
                    + (crateIcon != null ? ", crate icon" : ", hammer icon: crate icon not found") + ")");
            }
        }

        // A "FW_X"/"SP_X" prefab counts as a copy when both names are game prefabs,
        // the base prefab "X" exists and both share the same item name.
        private static bool IsGameCopy(GameObject prefab, ItemDrop drop, Dictionary<string, GameObject> itemsByName)
        {
            string name = prefab.name;
            // The prefix is three characters for both, so Substring(3) yields the base name; for
            // example "SP_AxeX" gives "AxeX".
            if (!name.StartsWith("FW_", StringComparison.Ordinal) && !name.StartsWith("SP_", StringComparison.Ordinal))
                return false;

            string baseName = name.Substring(3);
            // Both the prefixed and the base name must be game prefabs, so a copy with a prefix
            // whose base is not a game prefab still goes into the table.
            if (!CrateCategories.IsGamePrefab(name) || !CrateCategories.IsGamePrefab(baseName)) return false;
            if (!itemsByName.TryGetValue(baseName, out GameObject basePrefab)) return false;

            ItemDrop baseDrop = basePrefab.GetComponent<ItemDrop>();
            // Item names are compared with ordinal string equality; a base without a usable
            // ItemDrop never counts as a match.
            return baseDrop != null && baseDrop.m_itemData != null && baseDrop.m_itemData.m_shared != null
                && baseDrop.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name;
        }
    }
}
