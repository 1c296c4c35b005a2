/*
 * Turns eligible weapon and armor prefabs from ObjectDB.m_items into build pieces and appends them
 * to the piece table found for the WeaponCrate_bal tool. BuildWeaponCratePieces resolves that
 * table and a template prefab that has both Piece and WearNTear. It then passes every item through
 * IsCandidatePrefab, which checks type, exclusion, icon and visual, and then through
 * PrepareBuildPiece. PrepareBuildPiece adds or edits Piece and WearNTear on the item prefab
 * itself, marks it for WeaponCrateRotatePatch and applies the template's sparkles. The Launch
 * manual include lists are handled the same way afterwards. EnsureInPieceTable adds each prefab
 * name only once, so the counters count only new entries.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// Turns weapon and armor item prefabs into build pieces of the weapon crate's piece table.
    /// Piece and WearNTear settings are copied from a template piece, and each item keeps its own icon, name and description.
    /// </summary>
    public sealed partial class WeaponCrateBuilder
    {
        // Name of the sparkles aura child inside the FierySvinstew template piece.
        private const string SparklesChildName = "fx_ItemSparkles";

        // Passed to ColliderSanitizer.SanitizeForBuildPiece; mesh colliders are kept.
        private const bool RemoveAllMeshColliders = false;

        public void BuildWeaponCratePieces()
        {
            if (!Launch.IsObjectDBValid()) return;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;

            // Limit to our crate table so vanilla building pieces stay untouched.
            if (!TryGetCratePieceTable(db, "WeaponCrate_bal", out PieceTable table))
                return;

            // The template falls back through several vanilla pieces; if none has both Piece and
            // WearNTear, nothing is built.
            if (!TryResolveTemplateAll("FierySvinstew", out GameObject templateGo, out Piece templatePiece, out WearNTear templateWnt))
                return;

            // This can be null, for example when a fallback template has no fx_ItemSparkles child;
            // the null is passed on unchanged to ItemVfxApplier.
            Transform templateSparkles = ItemUtils.FindChildRecursiveByName(templateGo.transform, SparklesChildName);

            if (table.m_pieces == null)
                table.m_pieces = new List<GameObject>();

            // Item prefabs listed here are never added.
            HashSet<string> exclude = ToSet(Launch.ManualExclude);

            // Item prefabs listed by name for the weapon and armor tabs.
            HashSet<string> manualWeaponIncludes = ToSet(Launch.ManualIncludeWeapons);
            HashSet<string> manualArmorIncludes = ToSet(Launch.ManualIncludeArmors);

            // The counters cover both passes; the skip counts are passed by ref into
            // IsCandidatePrefab, so manual includes add to the same totals.
            int addedWeapons = 0, addedArmors = 0;
            int skippedNoIcon = 0, skippedNoVisual = 0;

            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                if (!IsCandidatePrefab(prefab, exclude, out ItemDrop drop, out bool isWeapon, out bool isArmor, ref skippedNoIcon, ref skippedNoVisual))
                    continue;

                // Weapons get the Meads category and armor gets Food; an item that passes both
                // type checks is treated as a weapon.
                Piece.PieceCategory category = isWeapon ? Piece.PieceCategory.Meads : Piece.PieceCategory.Food;
                if (!PrepareBuildPiece(prefab, drop, templatePiece, templateWnt, templateSparkles, category))
                    continue;

                // A prefab already in the table is still prepared above but is not counted again.
                if (EnsureInPieceTable(table, prefab))
                {
                    if (isWeapon) addedWeapons++; else addedArmors++;
                }
            }

            // The manual lists run after the scan, so a name the scan already added is prepared
            // again, and EnsureInPieceTable returns false without counting it.
            addedWeapons += AddManualList(db, table, manualWeaponIncludes, exclude, Piece.PieceCategory.Meads, templatePiece, templateWnt, templateSparkles, ref skippedNoIcon, ref skippedNoVisual);
            addedArmors += AddManualList(db, table, manualArmorIncludes, exclude, Piece.PieceCategory.Food, templatePiece, templateWnt, templateSparkles, ref skippedNoIcon, ref skippedNoVisual);

            Debug.Log($"{Launch.projectName} WeaponCrate pieces ensured. Weapons={addedWeapons} Armors={addedArmors} Skipped(NoIcon)={skippedNoIcon} Skipped(NoVisual)={skippedNoVisual}");
        }

        private static bool PrepareBuildPiece(
            GameObject prefab,
            ItemDrop drop,
            Piece templatePiece,
            WearNTear templateWnt,
            Transform templateSparkles,
            Piece.PieceCategory category)
        {
            // Every change below is made on the item prefab itself, not on a copy, so the added
            // components are present wherever that prefab is instantiated; with no visual root, it
            // returns false before changing anything.
            GameObject visualRoot = ItemUtils.PickVisualRoot(prefab);
            if (visualRoot == null) return false;

            // When required, skip items that have no "attach" child.
            if (Launch.RequireAttachChild)
            {
                Transform attachCheck = ItemUtils.FindChildRecursiveByName(prefab.transform, "attach");
                if (attachCheck == null)
                {
                    if (Launch.DebugLog)
                        Debug.LogWarning($"{Launch.projectName} attach not present on " + prefab.name);
                    return false;
                }
            }

            ColliderSanitizer.SanitizeForBuildPiece(visualRoot, RemoveAllMeshColliders, Launch.DebugLog, Launch.projectName);

            Piece piece = prefab.GetComponent<Piece>();
            // An existing Piece is reused so repeated runs edit it instead of stacking components;
            // WearNTear and the marker below follow the same pattern.
            if (piece == null) piece = prefab.AddComponent<Piece>();

            PieceNTearSetter.CopyPieceSettings(drop, piece, templatePiece);
            // The category is assigned after CopyPieceSettings so any category copied from the
            // template is overwritten.
            piece.m_category = category;

            // Reuse the prefab's own icon / name / description so the build menu matches what the player sees in inventory.
            piece.m_icon = ItemUtils.SafeFirstIcon(drop);
            piece.m_name = drop.m_itemData.m_shared.m_name;
            piece.m_description = drop.m_itemData.m_shared.m_description;

            // With ForceCostToSelf, the single requirement is the item's own prefab name with
            // Launch.CostAmount and recover true.
            if (Launch.ForceCostToSelf)
                PieceNTearSetter.SetSingleRequirement(piece, prefab.name, Launch.CostAmount, amountPerLevel: 0, recover: true);

            WearNTear wnt = prefab.GetComponent<WearNTear>();
            if (wnt == null) wnt = prefab.AddComponent<WearNTear>();

            PieceNTearSetter.CopyWearNTearSettings(wnt, templateWnt);
            // All three damage states use the same visual root, so the piece looks the same at any
            // health.
            wnt.m_new = visualRoot;
            wnt.m_worn = visualRoot;
            wnt.m_broken = visualRoot;

            // The marker is what WeaponCrateRotatePatch checks before applying its stepped
            // rotation to the placement ghost.
            if (prefab.GetComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>() == null)
                prefab.AddComponent<WeaponCrateRotatePatch.WeaponCratePieceMarker>();

            GameObject sparklesInstance = ItemVfxApplier.ApplySparklesAndCleanRoot(prefab, templateSparkles, Launch.DebugLog, Launch.projectName);

            // The sparkles object becomes the ItemDrop's m_pieceDisabledObj; if ItemVfxApplier
            // returns null, the previous value stays.
            if (sparklesInstance != null)
                drop.m_pieceDisabledObj = sparklesInstance;

            // A child named equiped, equipped or effects, if one is found, becomes
            // m_pieceEnableObj; otherwise the field is left as it was.
            GameObject extra = FindEnabledObjectCandidate(prefab);
            if (extra != null)
                drop.m_pieceEnableObj = extra;

            if (Launch.DebugLog)
                Debug.Log($"{Launch.projectName} Prepared build piece: " + prefab.name + " visual=" + visualRoot.name);

            return true;
        }

        private static bool IsCandidatePrefab(
            GameObject prefab,
            HashSet<string> exclude,
            out ItemDrop drop,
            out bool isWeapon,
            out bool isArmor,
            ref int skippedNoIcon,
            ref int skippedNoVisual)
        {
            // The outs are assigned first because every return path needs them; only icon and
            // visual failures are counted, not exclusions or wrong item types.
            drop = null; isWeapon = false; isArmor = false;
            if (prefab == null) return false;
            if (exclude != null && exclude.Contains(prefab.name)) return false;

            drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return false;

            ItemDrop.ItemData.ItemType itemType = drop.m_itemData.m_shared.m_itemType;
            isWeapon = ItemUtils.IsWeaponType(itemType, Launch.ShieldsAreWeapons);
            // Both checks take Launch.ShieldsAreWeapons, so that setting decides which group
            // shields fall into.
            isArmor = ItemUtils.IsArmorType(itemType, Launch.ShieldsAreWeapons);
            if (!isWeapon && !isArmor)
                return false;

            // Skip pickups without an icon so the tool panel never shows a blank tile.
            if (!ItemUtils.HasAnyIcon(drop))
            {
                skippedNoIcon++;
                return false;
            }

            if (!ItemUtils.HasUsableVisual(prefab))
            {
                skippedNoVisual++;
                return false;
            }

            return true;
        }

        private static int AddManualList(
            ObjectDB db,
            PieceTable table,
            HashSet<string> names,
            HashSet<string> exclude,
            Piece.PieceCategory category,
            Piece templatePiece,
            WearNTear templateWnt,
            Transform templateSparkles,
            ref int skippedNoIcon,
            ref int skippedNoVisual)
        {
            // Names come from a HashSet, so each include is handled once per call; an entry in the
            // exclusion list wins over a manual include.
            if (names == null || names.Count == 0) return 0;

            int added = 0;
            foreach (string nm in names)
            {
                if (string.IsNullOrEmpty(nm)) continue;
                if (exclude != null && exclude.Contains(nm)) continue;

                // Only ObjectDB.m_items is searched, by exact name; a prefab known only to
                // ZNetScene is logged as not found.
                GameObject prefab = db.m_items.Find(x => x != null && x.name == nm);
                if (prefab == null)
                {
                    Debug.LogWarning($"{Launch.projectName} Manual include not found: " + nm);
                    continue;
                }

                // Null is passed because exclusion was checked above; the type, icon and visual
                // checks still apply, so a manual include cannot add an item that is neither
                // weapon nor armor.
                if (!IsCandidatePrefab(prefab, null, out ItemDrop drop, out _, out _, ref skippedNoIcon, ref skippedNoVisual))
                    continue;

                if (!PrepareBuildPiece(prefab, drop, templatePiece, templateWnt, templateSparkles, category))
                    continue;

                if (EnsureInPieceTable(table, prefab)) added++;
            }
            return added;
        }

        private static bool EnsureInPieceTable(PieceTable table, GameObject prefab)
        {
            // Returns true only when it appends; names are compared, so a different prefab with a
            // name already listed is not added.
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject p = table.m_pieces[i];
                if (p != null && p.name == prefab.name) return false;
            }
            table.m_pieces.Add(prefab);
            return true;
        }

        private static GameObject FindEnabledObjectCandidate(GameObject prefab)
        {
            if (prefab == null) return null;

            // Tries equiped, then equipped, then effects, and returns the first match.
            Transform child = ItemUtils.FindChildRecursiveByName(prefab.transform, "equiped");
            if (child == null) child = ItemUtils.FindChildRecursiveByName(prefab.transform, "equipped");
            if (child == null) child = ItemUtils.FindChildRecursiveByName(prefab.transform, "effects");

            return child != null ? child.gameObject : null;
        }

        /// <summary>
        /// Looks the prefab up in ObjectDB first and falls back to ZNetScene.
        /// </summary>
        private static GameObject FindPrefabAny(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (ObjectDB.instance != null)
            {
                GameObject byHash = ObjectDB.instance.GetItemPrefab(name);
                if (byHash != null) return byHash;

                // The linear scan finds items that are in m_items but not yet in the hash lookup.
                GameObject byLinear = ObjectDB.instance.m_items.Find(x => x != null && x.name == name);
                if (byLinear != null) return byLinear;
            }

            if (ZNetScene.instance != null)
            {
                GameObject znet = ZNetScene.instance.GetPrefab(name);
                if (znet != null) return znet;
            }

            return null;
        }

        private static bool TryResolveTemplateAll(
            string requestedName,
            out GameObject templateGo,
            out Piece templatePiece,
            out WearNTear templateWnt)
        {
            templateGo = null; templatePiece = null; templateWnt = null;

            // The requested name is tried first, then the vanilla pieces in order, and the first
            // prefab with both Piece and WearNTear wins; if FierySvinstew is missing or lacks
            // WearNTear, piece_chest_wood is tried next.
            string[] fallbacks = { requestedName, "piece_chest_wood", "wood_wall", "wood_floor", "piece_chest" };
            foreach (string name in fallbacks)
            {
                if (string.IsNullOrEmpty(name)) continue;

                GameObject go = FindPrefabAny(name);
                if (go == null) continue;

                Piece p = go.GetComponent<Piece>();
                WearNTear w = go.GetComponent<WearNTear>();

                if (p != null && w != null)
                {
                    templateGo = go; templatePiece = p; templateWnt = w;
                    if (Launch.DebugLog) Debug.Log($"{Launch.projectName} Template resolved: " + go.name);
                    return true;
                }
            }

            Debug.LogWarning($"{Launch.projectName} Could not resolve template Piece+WearNTear. Requested=" + requestedName);
            return false;
        }

        private static HashSet<string> ToSet(string[] arr)
        {
            // The ordinal comparer makes matching exact and case-sensitive; a null array gives an
            // empty set, and null or empty entries are dropped.
            HashSet<string> s = new HashSet<string>(StringComparer.Ordinal);
            if (arr == null) return s;

            foreach (string x in arr)
            {
                if (!string.IsNullOrEmpty(x)) s.Add(x);
            }
            return s;
        }
    }
}
