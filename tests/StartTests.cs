/*
 * Checks what plugin start leaves behind: a config file holding every key, the synced config
 * entries, and the crate prefab loaded and registered. It also checks that OnDestroy removes both
 * the prefab and all patches. The destroy test restores patches and sync in its finally block, so
 * later tests in the shared World collection still run against a started plugin.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BraviNia;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class StartTests
    {
        [Fact]
        public void StartBindsTheConfigLoadsTheCrateAndPatchesTheGameUntilDestroyed()
        {
            // Each key must begin a line and be followed by " = ", which is how a bound entry is
            // written to the file.
            string cfg = File.ReadAllText(Path.Combine(World.Root, "config", Launch.PluginGUID + ".cfg"));
            foreach (string key in new[] { "LockConfiguration", "ShieldsAreWeapons", "RequireAttachChild", "ManualIncludeWeapons",
                "ManualIncludeArmors", "ManualExclude", "ForceCostToSelf", "CostAmount", "DebugLogging", "AudioDebugLogging",
                "NextPoseKey", "PrevPoseKey", "LeftKey", "RightKey", "RaiseKey", "LowerKey", "AwayKey", "CloserKey" })
                Assert.Contains("\n" + key + " = ", cfg);
            ConfigSync sync = ConfigSync.configSyncs.Single(s => s.Name == Launch.PluginGUID);
            Assert.Equal("LockConfiguration", sync.LockingConfig.BaseConfig.Definition.Key);
            // LockConfiguration is the locking entry, and exactly eight entries are marked as
            // synchronized.
            Assert.Equal(8, sync.Entries.Count(e => e.SynchronizedConfig));

            Assert.Equal(Launch.WeaponCratePrefabName, Launch.modResourceLoader.itemPrefabs.Single().name);
            Assert.NotNull(ZNetScene.instance.GetPrefab(Launch.WeaponCratePrefabName));

            // OnDestroy is non-public, so the test reaches it through reflection.
            MethodInfo onDestroy = typeof(Launch).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                onDestroy.Invoke(World.Plugin, null);
                // After destroy, entering the world again shows no crate prefab and no patches
                // under the plugin id.
                GameHost.EnterWorld();
                Assert.Null(ZNetScene.instance.GetPrefab(Launch.WeaponCratePrefabName));
                Assert.False(Harmony.HasAnyPatches(Launch.PluginGUID));
            }
            finally
            {
                // The game would start the plugin again on its next run; here its patches are put back.
                new Harmony(Launch.PluginGUID).PatchAll(typeof(Launch).Assembly);
                // Sync is set up again and the world re-entered, so the crate prefab is back for
                // the final check and for later tests.
                ServerSyncBridge.Initialize(Launch.PluginGUID, Launch.PluginName, Launch.PluginVersion);
                GameHost.EnterWorld();
            }
            Assert.NotNull(ZNetScene.instance.GetPrefab(Launch.WeaponCratePrefabName));
        }

        [Fact]
        public void ValuesInTheConfigFileAreInForce()
        {
            // Skips the first piece of the crate table. Every other piece costs two copies of
            // itself, and Torch is absent from the table.
            foreach (GameObject prefab in WeaponCrateBuilder.CrateTable.m_pieces.Skip(1))
            {
                Piece.Requirement cost = prefab.GetComponent<Piece>().m_resources.Single();
                Assert.Equal(prefab.name, cost.m_resItem.name);
                Assert.Equal(2, cost.m_amount);
            }
            Assert.DoesNotContain(WeaponCrateBuilder.CrateTable.m_pieces, p => p.name == "Torch");
            Assert.Equal(KeyCode.Keypad9, WeaponCrateConfig.NextPoseKey.Value);

            // Binding an existing section and key returns that entry. Setting its value turns the
            // shared audio routing debug flag on and then off.
            var audioDebug = World.Plugin.Config.Bind("Diagnostics", "AudioDebugLogging", false, "");
            audioDebug.Value = true;
            Assert.True(Brivovel.Shared.AudioRoutingService.DebugLogging);
            audioDebug.Value = false;
            Assert.False(Brivovel.Shared.AudioRoutingService.DebugLogging);
        }
    }
}
