// Stand-in for the ServerSync config-sync library (not served here): a ConfigSync keeps the
// entries it is given, and marks the synced ones. Nothing crosses a network.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
        public bool SynchronizedConfig = true;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }

        public ConfigEntry<T> SourceConfig { get; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public sealed class ConfigSync
    {
        public static readonly List<ConfigSync> configSyncs = new List<ConfigSync>();

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public string Name { get; }
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public OwnConfigEntryBase LockingConfig { get; private set; }
        public List<OwnConfigEntryBase> Entries { get; } = new List<OwnConfigEntryBase>();

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var entry = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(entry);
            return entry;
        }

        public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingConfig = AddConfigEntry(lockingConfig);
            return LockingConfig;
        }
    }
}
