/*
 * Calls the plugin's public helpers directly and checks what they leave in the game: recipe and
 * status effect registration, crafting station lookup, and effect list building. NewRecipe creates
 * recipe assets on the fly. A null item name gives a recipe with no item, which lets the tests
 * cover the rule that such recipes are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using BraviNia;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class PublicCallTests
    {
        private static Recipe NewRecipe(string name, string item)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = item != null ? ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>() : null;
            return recipe;
        }

        [Fact]
        public void AddRecipesAddsOnlyNewRecipesWithAnItem()
        {
            GameHost.EnterWorld();
            Recipe added = NewRecipe("Recipe_Other", "SwordBronze");
            // The new sword recipe is added. The hammer recipe, whose name is already in the
            // database, is not added a second time, and the itemless recipe is dropped.
            Launch.databaseAddMethods.AddRecipes(new List<Recipe>
                { added, NewRecipe("Recipe_Hammer", "Hammer"), NewRecipe("Recipe_Nothing", null) });
            Assert.Contains(added, ObjectDB.instance.m_recipes);
            Assert.Single(ObjectDB.instance.m_recipes, r => r.name == "Recipe_Hammer");
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_Nothing");
        }

        [Fact]
        public void AddStatuseffectsAddsOnePerNameHash()
        {
            GameHost.EnterWorld();
            StatusEffect first = ScriptableObject.CreateInstance<StatusEffect>();
            StatusEffect second = ScriptableObject.CreateInstance<StatusEffect>();
            // Both effects share one name hash, so only the first in list order is kept.
            first.m_nameHash = second.m_nameHash = "SE_Test".GetStableHashCode();
            Launch.databaseAddMethods.AddStatuseffects(new List<StatusEffect> { first, second });
            Assert.Same(first, ObjectDB.instance.m_StatusEffects.Single());
        }

        [Fact]
        public void SetupTablesFindsStationsByNameOrTheirReplacement()
        {
            // Runs on the scene's current prefabs without entering the world again. The workbench
            // stands in for cauldron, tannery and grill, while ironworks finds nothing and stays
            // null.
            List<GameObject> pieces = ZNetScene.instance.m_prefabs.ToList();
            TableMapper.setupTables(pieces);
            CraftingStation workbench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            Assert.Same(workbench, TableMapper.workbench);
            Assert.Same(workbench, TableMapper.cauldron);
            Assert.Same(workbench, TableMapper.tannery);
            Assert.Same(workbench, TableMapper.grill);
            Assert.Null(TableMapper.ironworks);
        }

        [Fact]
        public void CreateEffectListFromInfoMapsTheEnabledEntries()
        {
            // The disabled entry is skipped, so two effects remain in input order. Each keeps its
            // attach, variant, follow and child name settings.
            var list = new List<EffectInfo>
            {
                new EffectInfo("vfx_Place", attach: true, variant: 2),
                new EffectInfo("Wood", enabled: false),
                new EffectInfo("SwordBronze", follow: true, childName: "attach"),
            };
            EffectList effects = new MappedEffectList().createEffectListFromInfo(list);
            Assert.Equal(new[] { "vfx_Place", "SwordBronze" }, effects.m_effectPrefabs.Select(e => e.m_prefab.name));
            Assert.True(effects.m_effectPrefabs[0].m_attach);
            Assert.Equal(2, effects.m_effectPrefabs[0].m_variant);
            Assert.True(effects.m_effectPrefabs[1].m_follow);
            Assert.Equal("attach", effects.m_effectPrefabs[1].m_childTransform);
        }
    }
}
