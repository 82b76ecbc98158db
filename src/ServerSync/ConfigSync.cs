/*
 * Marks BepInEx config entries as admin-only through Jotunn's configuration attributes, depending
 * on a shared lock setting. Each registered entry keeps the ConfigurationManagerAttributes tag
 * from its description. Its IsAdminOnly flag is true only while the entry is synchronized and the
 * owner is locked. Changing the locking entry recomputes this flag for every entry registered so
 * far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace ServerSync;

internal sealed class ConfigSync
{
    private readonly Dictionary<ConfigEntryBase, Entry> _entries = new();
    /// <summary>
    /// Starts locked, so entries refreshed before any locking entry exists become admin-only.
    /// </summary>
    private bool _locked = true;

    public ConfigSync(string guid)
    {
    }

    public string? DisplayName { get; set; }
    public string? CurrentVersion { get; set; }
    public string? MinimumRequiredVersion { get; set; }

    public Entry AddConfigEntry<T>(ConfigEntry<T> configEntry)
    {
        // Registering the same entry twice returns the first Entry.
        if (_entries.TryGetValue(configEntry, out Entry? e)) return e;
        ConfigurationManagerAttributes? tag = configEntry.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
        // The tag must already be among the entry's description tags, because it is the object
        // whose flag gets updated.
        if (tag is null) throw new InvalidOperationException($"Missing Jotunn sync tag for {configEntry.Definition}");
        Entry entry = new(this, tag);
        _entries.Add(configEntry, entry);
        return entry;
    }

    public Entry AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
    {
        Entry entry = AddConfigEntry(lockingConfig);

        void onSettingChanged(object? sender, EventArgs args)
        {
            // Any value that converts to a nonzero integer locks (true converts to 1), and zero
            // unlocks.
            _locked = Convert.ToInt32(lockingConfig.Value) != 0;
            foreach (Entry other in _entries.Values) other.Refresh();
        }

        lockingConfig.SettingChanged += onSettingChanged;
        // Runs once immediately so that existing entries reflect the current value. Entries added
        // later keep their tag's flag until the lock changes or SynchronizedConfig is set.
        onSettingChanged(null, EventArgs.Empty);

        return entry;
    }

    internal sealed class Entry
    {
        private readonly ConfigSync _owner;
        private readonly ConfigurationManagerAttributes _tag;
        private bool _synchronized = true;

        internal Entry(ConfigSync owner, ConfigurationManagerAttributes tag)
        {
            _owner = owner;
            _tag = tag;
        }

        public bool SynchronizedConfig
        {
            get => _synchronized;
            set
            {
                _synchronized = value;
                Refresh();
            }
        }

        internal void Refresh() => _tag.IsAdminOnly = _synchronized && _owner._locked;
    }
}
