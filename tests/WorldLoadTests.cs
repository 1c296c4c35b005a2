/*
 * Checks what happens when the world loads with the plugin: translations, creation of the
 * translation folder, prefab registration, shader replacement, recipes in each database, and audio
 * routing. Several tests change shared game singletons or files and undo it in finally blocks,
 * mostly by entering the world again, because the World collection runs them in sequence on the
 * same objects. Word localizes a key with its leading dollar sign, and an unknown key comes back
 * unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BraviNia;
using Brivovel.Shared;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class WorldLoadTests
    {
        private static string Word(string key) => Localization.instance.Localize("$" + key);

        [Fact]
        public void TranslationsReachTheGameForTheSelectedLanguageElseEnglish()
        {
            try
            {
                // English is the starting language. Polish then gives its own text, while a key
                // Polish lacks stays as the raw token.
                Assert.Equal("Weapon Crate", Word("item_weaponcrate_bal"));

                Localization.instance.SetupLanguage("Polish");
                Assert.Equal("Skrzynia na bron", Word("item_weaponcrate_bal"));
                Assert.Equal("$test_only_english", Word("test_only_english"));

                // German has no translation, so loading it leaves the English text.
                Assert.Null(BrivovelTranslator.getLanguage("German"));
                Localization.instance.LoadCSV("German");
                Assert.Equal("Weapon Crate", Word("item_weaponcrate_bal"));

                // Creating FejdStartup while Polish is set fills keys Polish lacks with their
                // English text.
                Localization.instance.SetupLanguage("Polish");
                new GameObject("_FejdStartup").AddComponent<FejdStartup>();
                Assert.Equal("English only", Word("test_only_english"));
            }
            finally
            {
                // Returns the shared localization to English for later tests.
                Localization.instance.SetupLanguage("English");
            }
        }

        [Fact]
        public void AMissingTranslationFolderIsCreated()
        {
            // The folder is moved aside rather than deleted, so the finally block can put it back
            // after removing the folder loadJson creates.
            string folder = Path.Combine(World.Root, "config", "ZBraviNia-translation");
            string kept = folder + ".kept";
            Directory.Move(folder, kept);
            try
            {
                var loader = new JsonLoader();
                loader.loadJson();
                Assert.True(Directory.Exists(folder));
                // The default path is the folder with a trailing forward slash.
                Assert.Equal(Path.Combine(World.Root, "config", "ZBraviNia-translation/"), loader.defaultPath);
            }
            finally
            {
                Directory.Delete(folder, true);
                Directory.Move(kept, folder);
            }
        }

        [Fact]
        public void TheCratePrefabIsRegisteredAndItsMaterialUsesTheGameShader()
        {
            GameObject crate = ZNetScene.instance.GetPrefab(Launch.WeaponCratePrefabName);
            // The registered prefab is the same object the resource loader loaded. Its material
            // uses the game's own Custom/Piece shader from the game bundle.
            Assert.Same(Launch.modResourceLoader.itemPrefabs[0], crate);
            Shader shader = crate.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.shader;
            Assert.Equal("Custom/Piece", shader.name);
            Assert.Contains(shader, GameHost.GameBundle.LoadAllAssets<Shader>());
            // Entering the world again must not add entries to the shader list.
            int shaders = ShaderReplacment.shaders.Count;
            GameHost.EnterWorld();
            Assert.Equal(shaders, ShaderReplacment.shaders.Count);
        }

        [Fact]
        public void APrefabNameAlreadyRegisteredIsSkippedWithAWarning()
        {
            // The holder stays inactive until the crate name is seeded, so the scene's Awake runs
            // only on activation, with the name already taken.
            var holder = new GameObject("_NetScene");
            holder.SetActive(false);
            ZNetScene scene = holder.AddComponent<ZNetScene>();
            var other = new GameObject(Launch.WeaponCratePrefabName);
            scene.m_namedPrefabs[Launch.WeaponCratePrefabName.GetStableHashCode()] = other;
            World.Log.Clear();
            try
            {
                holder.SetActive(true);
                Assert.DoesNotContain(Launch.modResourceLoader.itemPrefabs[0], scene.m_prefabs);
                Assert.Same(other, scene.GetPrefab(Launch.WeaponCratePrefabName));
                // The prefab already registered under that name is kept, the crate is not added,
                // and a DUPLICATE warning is logged.
                Assert.Contains("DUPLICATE: " + Launch.WeaponCratePrefabName, World.Log);
            }
            finally
            {
                // Entering the world again restores the normal scene.
                GameHost.EnterWorld();
            }
        }

        [Theory]
        [InlineData("Brivovel/Piece", "Custom/Piece")]
        [InlineData("Brivovel/ Bumped", "Lux Lit Particles/ Bumped")]
        [InlineData("Brivovel/ Tess Bumped", "Lux Lit Particles/ Tess Bumped")]
        [InlineData("Brivovel/Standard Surface2", "Particles/Standard Surface2")]
        [InlineData("Brivovel/Standard Unlit", "Particles/Standard Unlit2")]
        [InlineData("Brivovel/Standard Unlit2", "Particles/Standard Unlit2")]
        public void BrivovelShaderNamesMapToTheGameNames(string shader, string game)
        {
            // checkNaming is private and static, and is given names with Custom in place of
            // Brivovel. Both Unlit variants map to Standard Unlit2.
            MethodInfo check = typeof(ShaderReplacment).GetMethod("checkNaming", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(game, check.Invoke(null, new object[] { shader.Replace("Brivovel", "Custom") }));
        }

        private static List<Recipe> CrateRecipes() =>
            ObjectDB.instance.m_recipes.Where(r => r.name == "Recipe_" + Launch.WeaponCratePrefabName).ToList();

        [Fact]
        public void EachDatabaseGetsTheCrateAndOneRecipeAtTheWorkbench()
        {
            // Entering twice still leaves a single crate recipe.
            GameHost.EnterWorld();
            GameHost.EnterWorld();
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(Launch.WeaponCratePrefabName));
            Recipe recipe = CrateRecipes().Single();
            Assert.Same(ObjectDB.instance.GetItemPrefab(Launch.WeaponCratePrefabName).GetComponent<ItemDrop>(), recipe.m_item);
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Assert.Equal(1, recipe.m_minStationLevel);
            // The recipe needs the workbench at level one, ten Wood and two BronzeNails.
            Assert.Equal(new[] { "Wood 10", "BronzeNails 2" }, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

            // Copying the game's own database into the instance again re-adds the crate item and
            // keeps a single recipe.
            ObjectDB.instance.CopyOtherDB(GameHost.GameBundle.LoadAsset<GameObject>("_ObjectDB").GetComponent<ObjectDB>());
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(Launch.WeaponCratePrefabName));
            Assert.Single(CrateRecipes());
        }

        [Fact]
        public void TheRecipeWaitsForTheWorkbenchAndBackfillsAMissingStation()
        {
            try
            {
                // With the workbench gone from the scene, a fresh database gets no crate recipe.
                ZNetScene.instance.m_namedPrefabs.Remove("piece_workbench".GetStableHashCode());
                ObjectDB.instance.CopyOtherDB(World.Database(new GameObject[0]));
                Assert.Empty(CrateRecipes());

                GameHost.EnterWorld();
                // A crate recipe already present without a station is kept as it is. It is given
                // the workbench as both its crafting and its repair station.
                Recipe old = ScriptableObject.CreateInstance<Recipe>();
                old.name = "Recipe_" + Launch.WeaponCratePrefabName;
                old.m_item = ObjectDB.instance.GetItemPrefab(Launch.WeaponCratePrefabName).GetComponent<ItemDrop>();
                ObjectDB db = World.Database(new GameObject[0]);
                db.m_recipes.Add(old);
                ObjectDB.instance.CopyOtherDB(db);
                Assert.Same(old, CrateRecipes().Single());
                Assert.Equal("piece_workbench", old.m_craftingStation.name);
                Assert.Same(old.m_craftingStation, old.m_repairStation);

                // A database built with amber false gets neither the crate item nor its recipe.
                ObjectDB.instance.CopyOtherDB(World.Database(new GameObject[0], amber: false));
                Assert.Null(ObjectDB.instance.GetItemPrefab(Launch.WeaponCratePrefabName));
                Assert.Empty(CrateRecipes());
            }
            finally
            {
                GameHost.EnterWorld();
            }
        }

        [Fact]
        public void ThePluginAudioIsRoutedToTheGameMixerWithDetailWhenAsked()
        {
            // At load, the crate's AudioSource is routed to the game's sfx mixer.
            AudioSource source = Launch.modResourceLoader.itemPrefabs[0].GetComponentInChildren<AudioSource>(true);
            Assert.Same(AudioMan.instance.m_sfxMixer, source.outputAudioMixerGroup);

            World.Log.Clear();
            AudioRoutingService.DebugLogging = true;
            try
            {
                // Clearing the mixer and creating a new AudioMan routes the source again. With
                // debug on, the log names the source by its path under the crate.
                source.outputAudioMixerGroup = null;
                Object.Instantiate(GameHost.GameBundle.LoadAsset<GameObject>("_AudioMan"));
                Assert.Same(AudioMan.instance.m_sfxMixer, source.outputAudioMixerGroup);
                Assert.Contains(World.Log, line => line.Contains(Launch.WeaponCratePrefabName + "/sfx"));
            }
            finally
            {
                AudioRoutingService.DebugLogging = false;
            }
            // With debug off, only the summary count is logged, not the line for each source.
            World.Log.Clear();
            Object.Instantiate(GameHost.GameBundle.LoadAsset<GameObject>("_AudioMan"));
            Assert.DoesNotContain(World.Log, line => line.Contains(Launch.WeaponCratePrefabName + "/sfx"));
            Assert.Contains(World.Log, line => line.Contains("routed 1 AudioSource"));
        }
    }
}
