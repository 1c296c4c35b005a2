/*
 * Declares the mod's configuration entries and binds them in one pass. Filtering and cost entries
 * are registered with a server sync object, while diagnostics and control keys stay per client.
 * ServerSyncBridge wraps that sync object, so Initialize must run before WeaponCrateConfig.Bind:
 * every registration call goes through the stored sync field and throws while it is null.
 * ParsePrefabList turns the ID list entries into cleaned arrays.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraviNia
{
    /// <summary>
    /// All entries are static and stay null until Bind runs, so nothing may read them earlier.
    /// </summary>
    internal static class WeaponCrateConfig
    {
        internal static ConfigEntry<bool> LockConfiguration;
        internal static ConfigEntry<bool> ShieldsAreWeapons;
        internal static ConfigEntry<bool> ForceCostToSelf;
        internal static ConfigEntry<int> CostAmount;
        internal static ConfigEntry<bool> RequireAttachChild;
        internal static ConfigEntry<string> ManualIncludeWeapons;
        internal static ConfigEntry<string> ManualIncludeArmors;
        internal static ConfigEntry<string> ManualExclude;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> AudioDebugLogging;
        internal static ConfigEntry<KeyCode> NextPoseKey;
        internal static ConfigEntry<KeyCode> PrevPoseKey;
        internal static ConfigEntry<KeyCode> LeftKey;
        internal static ConfigEntry<KeyCode> RightKey;
        internal static ConfigEntry<KeyCode> RaiseKey;
        internal static ConfigEntry<KeyCode> LowerKey;
        internal static ConfigEntry<KeyCode> AwayKey;
        internal static ConfigEntry<KeyCode> CloserKey;

        internal static void Bind(ConfigFile config)
        {
            LockConfiguration = config.Bind("Server", "LockConfiguration", true, "Lock synchronized ZBraviNia settings to the server/host values.");
            // The lock entry is registered through its own call rather than as an ordinary synced
            // value.
            ServerSyncBridge.AddLockingConfigEntry(LockConfiguration);

            ShieldsAreWeapons = BindSynced(config, "Filtering", "ShieldsAreWeapons", true, "Treat shields as weapon entries instead of armor entries.");
            RequireAttachChild = BindSynced(config, "Filtering", "RequireAttachChild", false, "Only expose item prefabs that contain an 'attach' child transform.");
            ManualIncludeWeapons = BindSynced(config, "Filtering", "ManualIncludeWeapons", string.Empty, "Comma-separated prefab IDs that should be considered for the weapon category.");
            ManualIncludeArmors = BindSynced(config, "Filtering", "ManualIncludeArmors", string.Empty, "Comma-separated prefab IDs that should be considered for the armor category.");
            ManualExclude = BindSynced(config, "Filtering", "ManualExclude", string.Empty, "Comma-separated prefab IDs to exclude from Weapon Crate build-piece generation.");

            ForceCostToSelf = BindSynced(config, "Costs", "ForceCostToSelf", true, "When enabled, generated display pieces cost copies of the displayed item itself.");
            CostAmount = BindSynced(config, "Costs", "CostAmount", 1, "Number of copies of the displayed item required when ForceCostToSelf is enabled.");

            // Diagnostics entries are bound straight on the file, without ServerSyncBridge, so the
            // host never sends or overrides them.
            DebugLogging = config.Bind("Diagnostics", "DebugLogging", false, "Enable additional ZBraviNia diagnostic logging. Local client setting; not synchronized.");
            AudioDebugLogging = config.Bind("Diagnostics", "AudioDebugLogging", false, "Enable detailed AudioRoutingService logging. Local client setting; not synchronized.");

            // Control keys are local settings too, so each client keeps its own keys.
            NextPoseKey = config.Bind("Controls", "NextPoseKey", KeyCode.Home, "Shows the next armor display pose while placing. Local client setting; not synchronized.");
            PrevPoseKey = config.Bind("Controls", "PrevPoseKey", KeyCode.End, "Shows the previous armor display pose while placing. Local client setting; not synchronized.");
            LeftKey = config.Bind("Controls", "LeftKey", KeyCode.LeftArrow, "Moves the placement ghost left. Local client setting; not synchronized.");
            RightKey = config.Bind("Controls", "RightKey", KeyCode.RightArrow, "Moves the placement ghost right. Local client setting; not synchronized.");
            RaiseKey = config.Bind("Controls", "RaiseKey", KeyCode.UpArrow, "Raises the placement ghost. Local client setting; not synchronized.");
            LowerKey = config.Bind("Controls", "LowerKey", KeyCode.DownArrow, "Lowers the placement ghost. Local client setting; not synchronized.");
            AwayKey = config.Bind("Controls", "AwayKey", KeyCode.PageUp, "Moves the placement ghost away from the camera. Local client setting; not synchronized.");
            CloserKey = config.Bind("Controls", "CloserKey", KeyCode.PageDown, "Moves the placement ghost towards the camera. Local client setting; not synchronized.");
        }

        /// <summary>
        /// Binds locally first, then registers the same entry for sync and marks it synchronized,
        /// so the returned entry is the one the sync object tracks.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, string section, string key, T value, string description)
        {
            ConfigEntry<T> entry = config.Bind(section, key, value, description);
            ServerSyncBridge.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Commas, semicolons and line breaks all separate IDs. Pieces are trimmed, blanks are
        /// dropped and repeats are removed, keeping first-seen order. Example: " sword, axe;sword\n
        /// bow" gives sword, axe, bow. A null entry or a blank value yields an empty array.
        /// </summary>
        internal static string[] ParsePrefabList(ConfigEntry<string> entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Value))
                return Array.Empty<string>();

            string[] parts = entry.Value.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new List<string>(parts.Length);
            // Ordinal comparison makes the duplicate check case-sensitive, so "Sword" and "sword"
            // both survive.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < parts.Length; i++)
            {
                string trimmed = parts[i].Trim();
                // A whitespace-only piece such as " " in " , " trims to an empty string, so length
                // is checked again after Trim.
                if (trimmed.Length > 0 && seen.Add(trimmed))
                    result.Add(trimmed);
            }
            return result.ToArray();
        }
    }

    internal static class ServerSyncBridge
    {
        /// <summary>
        /// Null until Initialize and again after Reset; every Add call dereferences it.
        /// </summary>
        private static ServerSync.ConfigSync sync;

        /// <summary>
        /// The given version serves as both the current and the minimum required version, and the
        /// mod is marked as required.
        /// </summary>
        internal static void Initialize(string pluginGuid, string displayName, string version)
        {
            sync = new ServerSync.ConfigSync(pluginGuid)
            {
                DisplayName = displayName,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = true
            };
        }

        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            sync.AddLockingConfigEntry(entry);
        }

        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            // AddConfigEntry returns the sync wrapper for the entry, and the SynchronizedConfig
            // flag is set on that wrapper.
            sync.AddConfigEntry(entry).SynchronizedConfig = true;
        }

        internal static void Reset()
        {
            // After Reset, Initialize must run again before any further registration.
            sync = null;
        }
    }
}
