/*
 * Adds one crafting recipe to ObjectDB at runtime: the WeaponCrate_bal item, made from 10 Wood and
 * 2 BronzeNails at the workbench. EnsureRecipes starts the work. It resolves the crate's ItemDrop,
 * adding the prefab to ObjectDB.m_items if only ZNetScene has it. It stops if a recipe with the
 * same name or the same output item already exists. Otherwise it builds the Recipe, appends it to
 * ObjectDB.m_recipes and rebuilds ObjectDB's lookups through reflection, where a missing or
 * failing update method is skipped. A second call adds nothing because the name check then finds
 * the first recipe.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// Registers the crafting recipe for the weapon crate item at the workbench, costing wood and bronze nails.
    /// The recipe is built in code and only added when no recipe for the crate exists yet.
    /// </summary>
    public sealed class RecipeFactory
    {
        /// <summary>
        /// Crafting station prefab name the recipe is bound to. Default is the basic workbench.
        /// Set to null/empty to fall back to hand-crafting.
        /// </summary>
        private const string DefaultStationPrefab = "piece_workbench";

        /// <summary>Minimum station level required to craft.</summary>
        private const int DefaultStationLevel = 1;

        /// <summary>
        /// Returns early while Launch.IsObjectDBValid is false, so a caller can retry later; the
        /// duplicate checks below stop repeat calls from adding a second recipe.
        /// </summary>
        public void EnsureRecipes()
        {
            if (!Launch.IsObjectDBValid()) return;

            EnsureWeaponCrateRecipe();
        }

        private void EnsureWeaponCrateRecipe()
        {
            string prefabName = "WeaponCrate_bal";
            // The recipe name comes from the prefab name, so WeaponCrate_bal gives
            // Recipe_WeaponCrate_bal; FindRecipeByName looks for this exact string to spot an
            // earlier run.
            string recipeName = "Recipe_" + prefabName;

            // Injection is allowed so that a crate prefab known only to ZNetScene is added to
            // ObjectDB.m_items before the recipe refers to it.
            ItemDrop itemDrop = ResolveItemDrop(prefabName, allowInjectIntoObjectDB: true);
            if (itemDrop == null)
            {
                Debug.LogWarning("ZBraviNia: RecipeFactory - could not resolve ItemDrop for: " + prefabName + " (not found in ObjectDB nor ZNetScene)");
                return;
            }

            Recipe existingByName = FindRecipeByName(recipeName);
            if (existingByName != null)
            {
                return;
            }

            // The second guard catches a recipe for the same item under a different name; it
            // matches by ItemDrop reference or by prefab name.
            Recipe existingByItem = FindRecipeByItem(itemDrop);
            if (existingByItem != null)
            {
                return;
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = recipeName;
            recipe.m_item = itemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // FindStation returns null when the workbench prefab or its CraftingStation is
            // missing; the recipe then has no station, and the log line below reports none/hand.
            recipe.m_craftingStation = FindStation(DefaultStationPrefab);
            recipe.m_minStationLevel = DefaultStationLevel;
            // Repair station covers both the hand-craft fallback (null) and the resolved workbench.
            recipe.m_repairStation = recipe.m_craftingStation;

            // CreateReq yields null for any resource it cannot resolve; amountPerLevel 0 keeps the
            // cost fixed at 10 Wood and 2 BronzeNails.
            List<Piece.Requirement> reqs = new List<Piece.Requirement>
            {
                CreateReq("Wood",       10, 0, recover: true),
                CreateReq("BronzeNails", 2, 0, recover: true)
            };
            // Unresolved requirements are dropped, not treated as fatal: if BronzeNails is missing
            // the recipe costs only 10 Wood, and if both are missing m_resources is empty.
            reqs.RemoveAll(r => r == null || r.m_resItem == null);
            recipe.m_resources = reqs.ToArray();

            if (ObjectDB.instance.m_recipes == null) ObjectDB.instance.m_recipes = new List<Recipe>();
            ObjectDB.instance.m_recipes.Add(recipe);
            // Lookups are rebuilt after the add so cached item and recipe hashes and station data
            // include the new recipe.
            RefreshObjectDBLookups(ObjectDB.instance);

            Debug.Log("ZBraviNia: Added recipe: " + recipeName + " (station=" + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "none/hand") + ")");
        }

        // Utils -------------------------------------------------------------

        private static ItemDrop ResolveItemDrop(string itemPrefabName, bool allowInjectIntoObjectDB)
        {
            // Lookup order is the ObjectDB hash lookup, then a linear name scan of m_items for
            // entries not yet hashed, then ZNetScene.
            if (string.IsNullOrEmpty(itemPrefabName)) return null;

            GameObject prefab = null;
            if (ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
                if (prefab == null && ObjectDB.instance.m_items != null)
                    prefab = ObjectDB.instance.m_items.Find(x => x != null && x.name == itemPrefabName);
            }

            if (prefab == null && ZNetScene.instance != null)
                prefab = ZNetScene.instance.GetPrefab(itemPrefabName);

            if (prefab == null) return null;

            // The prefab must carry an ItemDrop; a prefab of the same name without one yields
            // null.
            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return null;

            if (allowInjectIntoObjectDB && ObjectDB.instance != null)
            {
                if (ObjectDB.instance.m_items == null)
                    ObjectDB.instance.m_items = new System.Collections.Generic.List<GameObject>();

                // The duplicate check compares names, not references, so a different prefab object
                // with the same name is not added twice.
                bool exists = false;
                for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                {
                    GameObject x = ObjectDB.instance.m_items[i];
                    if (x != null && x.name == prefab.name)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    ObjectDB.instance.m_items.Add(prefab);
                    // Rehashing happens only after a real insert; if the prefab was already
                    // listed, nothing is changed.
                    RefreshObjectDBLookups(ObjectDB.instance);

                    if (Launch.DebugLog)
                        Debug.Log("ZBraviNia: RecipeFactory - injected item prefab into ObjectDB.m_items: " + prefab.name);
                }
            }

            return itemDrop;
        }

        /// <summary>
        /// Resolves a CraftingStation prefab by name. Returns null if not found; recipe then becomes plain-hand.
        /// </summary>
        private static CraftingStation FindStation(string stationPrefabName)
        {
            if (string.IsNullOrEmpty(stationPrefabName)) return null;
            if (ZNetScene.instance == null) return null; // stations are looked up in ZNetScene, not in ObjectDB

            GameObject go = ZNetScene.instance.GetPrefab(stationPrefabName);
            if (go == null) return null;
            // A prefab that exists but has no CraftingStation component also yields null.
            return go.GetComponent<CraftingStation>();
        }

        private static Piece.Requirement CreateReq(string itemPrefabName, int amount, int amountPerLevel, bool recover)
        {
            // Unlike ResolveItemDrop, this searches ObjectDB only, so a resource found only in
            // ZNetScene is logged as missing and returns null.
            if (string.IsNullOrEmpty(itemPrefabName) || ObjectDB.instance == null) return null;

            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
            if (itemPrefab == null && ObjectDB.instance.m_items != null)
                itemPrefab = ObjectDB.instance.m_items.Find(x => x != null && x.name == itemPrefabName);

            if (itemPrefab == null)
            {
                Debug.LogWarning("ZBraviNia: RecipeFactory - requirement item not found: " + itemPrefabName);
                return null;
            }

            ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                Debug.LogWarning("ZBraviNia: RecipeFactory - requirement ItemDrop missing: " + itemPrefabName);
                return null;
            }

            return new Piece.Requirement
            {
                m_resItem = drop,
                m_amount = amount,
                m_amountPerLevel = amountPerLevel,
                m_recover = recover
            };
        }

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

        private static Recipe FindRecipeByItem(ItemDrop item)
        {
            if (item == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return null;

            for (int i = 0; i < ObjectDB.instance.m_recipes.Count; i++)
            {
                Recipe r = ObjectDB.instance.m_recipes[i];
                if (r != null && r.m_item == item) return r;
                // The name comparison catches recipes that point at a different ItemDrop instance
                // whose gameObject has the same name.
                if (r != null && r.m_item != null && r.m_item.gameObject != null && item.gameObject != null && r.m_item.gameObject.name == item.gameObject.name)
                    return r;
            }
            return null;
        }

        private static void RefreshObjectDBLookups(ObjectDB db)
        {
            if (db == null) return;

            // Each update method is looked up by name and skipped if absent, so the refresh works
            // on ObjectDB builds that lack some of them.
            InvokeIfExists(db, "UpdateItemHashes");
            InvokeIfExists(db, "UpdateRecipeHashes");
            InvokeIfExists(db, "UpdateCraftingStations");
        }

        private static void InvokeIfExists(object target, string methodName)
        {
            try
            {
                if (target == null || string.IsNullOrEmpty(methodName)) return;
                // Public and non-public instance methods are found; only a parameterless method is
                // invoked, and an AmbiguousMatchException from overloads ends up in the catch.
                MethodInfo m = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) return;
                if (m.GetParameters().Length == 0) m.Invoke(target, null);
            }
            catch (Exception e)
            {
                // Failures are swallowed and logged only when Launch.DebugLog is on, so a failed
                // refresh never stops recipe registration.
                if (Launch.DebugLog)
                    Debug.LogWarning("ZBraviNia: RecipeFactory - failed invoking " + methodName + ": " + e);
            }
        }
    }
}
