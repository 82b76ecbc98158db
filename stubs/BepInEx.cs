// Stand-in for BepInEx, the loader that loads this plug-in, which no registry serves: the plug-in
// attributes, BaseUnityPlugin, Paths, logging to the console and a synchronizing object for the
// config watcher. Its ConfigFile does the real work on the real .cfg file: read, bind, save, reload.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// No other plug-in is loaded here, so the dependency is only declared.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of the plug-ins' config files; the host sets it.
        /// </summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Reads the plug-in's file, &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg, when the plug-in is made.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    public static class ThreadingHelper
    {
        /// <summary>
        /// Stands for Unity's main thread: each call runs at once, one at a time.
        /// </summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        private sealed class MainThread : ISynchronizeInvoke
        {
            private readonly object _lock = new();

            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

            public object Invoke(Delegate method, object[] args)
            {
                lock (_lock) return method.DynamicInvoke(args);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    /// <summary>
    /// Writes to the console.
    /// </summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file: "[Section]" lines, "## description" lines and "Key = Value" lines.
    /// </summary>
    public class ConfigFile
    {
        internal readonly object IoLock = new();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private Dictionary<ConfigDefinition, string> _fileValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _fileValues = Read();
        }

        public string ConfigFilePath { get; }

        public IReadOnlyCollection<ConfigEntryBase> Entries => _entries.Values;

        /// <summary>
        /// A value already in the file wins over the default; the same section and key bound again
        /// give the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (IoLock)
            {
                ConfigDefinition definition = new(section, key);
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                ConfigEntry<T> entry = new(this, definition, _fileValues.TryGetValue(definition, out string text)
                    ? (T)ConfigEntryBase.Parse(typeof(T), text) : defaultValue, configDescription);
                _entries.Add(definition, entry);
                return entry;
            }
        }

        public void Save()
        {
            lock (IoLock)
            {
                StringBuilder text = new();
                foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values.GroupBy(e => e.Definition.Section))
                {
                    text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                    foreach (ConfigEntryBase entry in section)
                        text.Append("## ").AppendLine(entry.Description.Description)
                            .Append(entry.Definition.Key).Append(" = ").AppendLine(entry.Serialize()).AppendLine();
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        /// <summary>
        /// Reads the file again and sets each entry it names, raising SettingChanged only where the
        /// value changes. A value that does not convert throws before any entry is set.
        /// </summary>
        public void Reload()
        {
            lock (IoLock)
            {
                _fileValues = Read();
                List<(ConfigEntryBase Entry, object Value)> values = _entries.Values
                    .Where(e => _fileValues.ContainsKey(e.Definition))
                    .Select(e => (e, ConfigEntryBase.Parse(e.SettingType, _fileValues[e.Definition]))).ToList();
                foreach ((ConfigEntryBase entry, object value) in values) entry.Reloaded(value);
            }
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            Dictionary<ConfigDefinition, string> values = new();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.Split('=', 2, StringSplitOptions.TrimEntries) is [var key, var value])
                    values[new ConfigDefinition(section, key)] = value;
            }
            return values;
        }
    }

    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => $"{Section}.{Key}";
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        private protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// An enum takes only the name of one of its members.
        /// </summary>
        internal static object Parse(Type type, string text) => type.IsEnum
            ? Enum.IsDefined(type, text) ? Enum.Parse(type, text) : throw new FormatException($"\"{text}\" is no {type.Name}")
            : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        internal string Serialize() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal abstract void Reloaded(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T value, ConfigDescription description)
            : base(configFile, definition, typeof(T), description) => _value = value;

        /// <summary>
        /// Setting a new value raises SettingChanged and saves the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                lock (ConfigFile.IoLock)
                    if (Change(value)) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Reloaded(object value) => Change((T)value);

        private bool Change(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return false;
            _value = value;
            OnSettingChanged();
            return true;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
        }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public class KeyboardShortcut
    {
    }
}
