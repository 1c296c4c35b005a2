/*
 * Adds a crafting recipe for the weapon crate item to the game's ObjectDB at runtime, unless a
 * recipe with the same name or the same result item already exists. EnsureRecipes checks the
 * database first. It then resolves the crate's ItemDrop from ObjectDB or ZNetScene, adding the
 * prefab to ObjectDB's item list if it is absent. Next it looks up the workbench station in
 * ZNetScene and builds a recipe from wood and bronze nails. Each addition to ObjectDB's lists, and
 * each station fix, is followed by a reflective call to ObjectDB's refresh methods so its lookups
 * see the change; the class itself keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// RecipeFactory.cs
    /// Adds the WeaponCrate_bal recipe directly to ObjectDB, crafted at the workbench.
    /// </summary>
    public sealed class RecipeFactory
    {
        /// <summary>
        /// Prefab name that FindStation looks up in ZNetScene; it is used both for new recipes and
        /// for existing ones that lack a station.
        /// </summary>
        private const string DefaultStationPrefab = "piece_workbench";
        private const int DefaultStationLevel = 1;

        public void EnsureRecipes()
        {
            // The steps below use ObjectDB.instance directly when they add the recipe, so they run
            // only after this check passes.
            if (!Launch.IsObjectDBValid()) return;
            EnsureWeaponCrateRecipe();
        }

        private void EnsureWeaponCrateRecipe()
        {
            const string resultItemPrefab = Launch.WeaponCratePrefabName;
            // The recipe is identified by name: a prefab named X gives "Recipe_X", so a later call
            // finds it here instead of adding a duplicate.
            string recipeName = "Recipe_" + resultItemPrefab;

            // Resolving, and if needed injecting, the result item first means the recipe never
            // points at an item ObjectDB does not list.
            ItemDrop resultDrop = ResolveItemDrop(resultItemPrefab, allowInjectIntoObjectDB: true);
            if (resultDrop == null)
            {
                Debug.LogWarning("ZBraviNia: RecipeFactory - could not resolve ItemDrop for: " + resultItemPrefab + " (not found in ObjectDB nor ZNetScene)");
                return;
            }

            // The lookup goes by name first and then by result item. A recipe with this name only
            // gets the workbench if it has no station, while a recipe under any other name for the
            // same item is left untouched.
            Recipe existing = FindRecipeByName(recipeName);
            if (existing != null)
            {
                EnsureWorkbench(existing);
                return;
            }

            Recipe existingByItem = FindRecipeByItem(resultDrop);
            if (existingByItem != null) return;

            // If the workbench prefab can't be found, nothing is registered, so a later call can
            // try again.
            CraftingStation station = FindStation(DefaultStationPrefab);
            if (station == null) return;

            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = recipeName;
            r.m_item = resultDrop;
            r.m_amount = 1;
            r.m_enabled = true;

            r.m_craftingStation = station;
            r.m_minStationLevel = DefaultStationLevel;
            // Repairs use the same station as crafting.
            r.m_repairStation = r.m_craftingStation;

            var reqs = new List<Piece.Requirement>();
            reqs.Add(CreateReq("Wood", 10, 0, true));
            reqs.Add(CreateReq("BronzeNails", 2, 0, true));

            // CreateReq returns null for any ingredient it can't resolve; dropping those lets the
            // recipe be added with the remaining ingredients, even if none remain.
            reqs.RemoveAll(r2 => r2 == null || r2.m_resItem == null);
            r.m_resources = reqs.ToArray();

            if (ObjectDB.instance.m_recipes == null) ObjectDB.instance.m_recipes = new List<Recipe>();
            ObjectDB.instance.m_recipes.Add(r);
            // The refresh makes the hashed recipe lookups include the new entry.
            RefreshObjectDBLookups(ObjectDB.instance);

            Debug.Log("ZBraviNia: Added recipe: " + recipeName + " (station=" + (r.m_craftingStation != null ? r.m_craftingStation.name : "none/hand") + ")");
        }

        // gives an existing recipe without a crafting station the workbench
        private static void EnsureWorkbench(Recipe recipe)
        {
            // Only a missing station is filled in; a recipe that already has one keeps it and its
            // level.
            if (recipe == null || recipe.m_craftingStation != null) return;
            CraftingStation station = FindStation(DefaultStationPrefab);
            if (station == null) return;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = DefaultStationLevel;
            RefreshObjectDBLookups(ObjectDB.instance);
        }

        /// <summary>
        /// Search order is ObjectDB's hashed lookup, then a name scan of m_items for entries not
        /// yet hashed, then ZNetScene's prefabs. It returns null if no prefab is found or the
        /// prefab has no ItemDrop.
        /// </summary>
        private static ItemDrop ResolveItemDrop(string itemPrefabName, bool allowInjectIntoObjectDB)
        {
            if (string.IsNullOrEmpty(itemPrefabName)) return null;

            GameObject itemGo = null;
            if (ObjectDB.instance != null)
            {
                itemGo = ObjectDB.instance.GetItemPrefab(itemPrefabName);
                if (itemGo == null && ObjectDB.instance.m_items != null)
                    itemGo = ObjectDB.instance.m_items.Find(x => x != null && x.name == itemPrefabName);
            }
            if (itemGo == null && ZNetScene.instance != null)
                itemGo = ZNetScene.instance.GetPrefab(itemPrefabName);
            if (itemGo == null) return null;

            ItemDrop itemDrop = itemGo.GetComponent<ItemDrop>();
            if (itemDrop == null) return null;

            if (allowInjectIntoObjectDB && ObjectDB.instance != null)
            {
                if (ObjectDB.instance.m_items == null) ObjectDB.instance.m_items = new List<GameObject>();

                // Presence is checked by name, not by reference, so a different GameObject with
                // the same name counts as already listed.
                bool already = false;
                for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                {
                    GameObject go = ObjectDB.instance.m_items[i];
                    if (go != null && go.name == itemGo.name) { already = true; break; }
                }
                if (!already)
                {
                    ObjectDB.instance.m_items.Add(itemGo);
                    // The refresh lets GetItemPrefab find the injected prefab afterwards.
                    RefreshObjectDBLookups(ObjectDB.instance);
                    if (Launch.DebugLog) Debug.Log("ZBraviNia: RecipeFactory - injected item prefab into ObjectDB.m_items: " + itemGo.name);
                }
            }

            return itemDrop;
        }

        /// <summary>
        /// Returns null when ZNetScene isn't loaded, the prefab is absent, or it has no
        /// CraftingStation component.
        /// </summary>
        private static CraftingStation FindStation(string stationPrefabName)
        {
            if (string.IsNullOrEmpty(stationPrefabName)) return null;
            if (ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(stationPrefabName);
            if (prefab == null) return null;
            return prefab.GetComponent<CraftingStation>();
        }

        private static Piece.Requirement CreateReq(string itemPrefabName, int amount, int amountPerLevel, bool recover)
        {
            // Unlike ResolveItemDrop, this searches only ObjectDB and never injects, so an
            // ingredient missing there is logged and skipped.
            if (string.IsNullOrEmpty(itemPrefabName) || ObjectDB.instance == null) return null;

            GameObject itemGo = ObjectDB.instance.GetItemPrefab(itemPrefabName);
            if (itemGo == null && ObjectDB.instance.m_items != null)
                itemGo = ObjectDB.instance.m_items.Find(x => x != null && x.name == itemPrefabName);
            if (itemGo == null)
            {
                Debug.LogWarning("ZBraviNia: RecipeFactory - requirement item not found: " + itemPrefabName);
                return null;
            }

            ItemDrop itemDrop = itemGo.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                Debug.LogWarning("ZBraviNia: RecipeFactory - requirement ItemDrop missing: " + itemPrefabName);
                return null;
            }

            var req = new Piece.Requirement();
            req.m_resItem = itemDrop;
            req.m_amount = amount;
            req.m_amountPerLevel = amountPerLevel;
            req.m_recover = recover;
            return req;
        }

        /// <summary>
        /// Linear scan that returns the first recipe whose object name matches exactly.
        /// </summary>
        private static Recipe FindRecipeByName(string recipeName)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null || string.IsNullOrEmpty(recipeName)) return null;
            for (int i = 0; i < ObjectDB.instance.m_recipes.Count; i++)
            {
                Recipe r = ObjectDB.instance.m_recipes[i];
                if (r != null && r.name == recipeName) return r;
            }
            return null;
        }

        /// <summary>
        /// Matches by ItemDrop reference first, then by GameObject name, so a recipe pointing at
        /// another object with the same prefab name also counts.
        /// </summary>
        private static Recipe FindRecipeByItem(ItemDrop item)
        {
            if (item == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return null;
            for (int i = 0; i < ObjectDB.instance.m_recipes.Count; i++)
            {
                Recipe r = ObjectDB.instance.m_recipes[i];
                if (r == null) continue;
                if (r.m_item == item) return r;
                if (r.m_item != null && r.m_item.gameObject != null && item.gameObject != null && r.m_item.gameObject.name == item.gameObject.name) return r;
            }
            return null;
        }

        /// <summary>
        /// Calls the item hash, recipe hash and crafting station refreshes in that order; any of
        /// them missing on this ObjectDB type is skipped.
        /// </summary>
        private static void RefreshObjectDBLookups(ObjectDB db)
        {
            if (db == null) return;
            InvokeIfExists(db, "UpdateItemHashes");
            InvokeIfExists(db, "UpdateRecipeHashes");
            InvokeIfExists(db, "UpdateCraftingStations");
        }

        private static void InvokeIfExists(object target, string methodName)
        {
            try
            {
                if (target == null || string.IsNullOrEmpty(methodName)) return;
                // Public and non-public instance methods are searched, and only a parameterless
                // match is invoked; an overloaded name makes GetMethod throw, which lands in the
                // catch below.
                MethodInfo mi = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi == null) return;
                if (mi.GetParameters().Length == 0) mi.Invoke(target, null);
            }
            catch (Exception ex)
            {
                // Failures are swallowed, and the warning appears only when debug logging is on.
                if (Launch.DebugLog) Debug.LogWarning("ZBraviNia: RecipeFactory - failed invoking " + methodName + ": " + ex);
            }
        }
    }
}
