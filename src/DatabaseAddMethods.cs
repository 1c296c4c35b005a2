/*
 * Adds items, recipes and status effects one at a time from lists into the running object
 * database. Each add first checks that the database looks loaded, then skips anything already
 * present and logs the duplicate. When the check fails, nothing is added and nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BraviNia
{
	public class DatabaseAddMethods
	{
        public void AddItems(List<GameObject> items)
        {
			foreach (GameObject newItem in items)
            {
				AddItem(newItem);
			}
		}

        public void AddRecipes(List<Recipe> recipes)
        {
            foreach (Recipe newRecipe in recipes)
            {
                AddRecipe(newRecipe);
            }
        }

        public void AddStatuseffects(List<StatusEffect> statusEffects)
        {
            foreach (StatusEffect newStatus in statusEffects)
            {
                AddStatus(newStatus);
            }
        }

        private bool IsObjectDBValid()
		{
			// The database counts as ready only when it exists, holds items and recipes, and
			// resolves a prefab named "Amber".
			return ObjectDB.instance != null && ObjectDB.instance.m_items.Count != 0 && ObjectDB.instance.m_recipes.Count != 0 && ObjectDB.instance.GetItemPrefab("Amber") != null;
		}
        private void AddStatus(StatusEffect status)
        {
            if (!IsObjectDBValid())
                return;
            if (status == null)
            {
                Debug.LogError(Launch.projectName + ":  Status not found");
                return;
            }
            // Duplicates are found by name hash, so a second effect sharing a name is skipped.
            if (ObjectDB.instance.GetStatusEffect(status.m_nameHash) == null) { 
              ObjectDB.instance.m_StatusEffects.Add(status);
              return;
        } 
            Debug.Log(Launch.projectName + ":  " + status.name + " - Status already in the game");
        }

        private void AddRecipe(Recipe recipe)
        {
            if (!IsObjectDBValid())
                return;
            if (recipe == null)
            {
                Debug.LogError(Launch.projectName + ":  Recipe not found");
                return;
            }
            // Recipes are matched by object name, and a new recipe whose m_item is null is dropped
            // without any log.
            if (ObjectDB.instance.m_recipes.Find(x => x.name == recipe.name) == null)
            {
                if(recipe.m_item != null) { 
                     ObjectDB.instance.m_recipes.Add(recipe);
                }
                return;
            }
            Debug.Log(Launch.projectName + ":  " + recipe.name + " - Recipe with this name already in the Game");
        }
   

        private void AddItem(GameObject newPrefab)
		{
			if (!IsObjectDBValid())
				return;
			// A prefab without an ItemDrop component is rejected with an error before any lookup.
			ItemDrop component = newPrefab.GetComponent<ItemDrop>();
			if (component == null)
			{
				Debug.LogError(Launch.projectName + ": " + newPrefab.name + " - ItemDrop not found on prefab");
				return;
			}			
				if (ObjectDB.instance.GetItemPrefab(newPrefab.name) == null)
				{
					ObjectDB.instance.m_items.Add(newPrefab);
					// The prefab is also written, through reflection, into the private
					// m_itemByHash map, keyed by the stable hash of its name, so lookups by name
					// hash find it as well as the list.
					var itemByHash = (Dictionary<int, GameObject>)typeof(ObjectDB)
					.GetField("m_itemByHash", BindingFlags.Instance | BindingFlags.NonPublic)
					.GetValue(ObjectDB.instance);
					itemByHash[newPrefab.name.GetStableHashCode()] = newPrefab;
				}
				else
				{
					Debug.Log(Launch.projectName + ": " + newPrefab.name + " - ItemDrop already exist");
				}
			

		}

    
	}
}
