// Stand-in for BepInEx's configuration (not the real loader): a .cfg file in BepInEx's text format, bound entries, range clamping, change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Unlike BepInEx, this constructor does not check that the minimum is not above the maximum.
    /// BepInEx throws an ArgumentException in that case.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Show(MinValue)} to {ConfigFile.Show(MaxValue)}";
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }

        internal string Text() =>
            (string.IsNullOrEmpty(Description.Description) ? "" : $"## {Description.Description}\n")
            + $"# Setting type: {SettingType.Name}\n# Default value: {ConfigFile.Show(DefaultValue)}\n"
            + (Description.AcceptableValues == null ? "" : Description.AcceptableValues.ToDescriptionString() + "\n")
            + $"{Definition.Key} = {ConfigFile.Show(BoxedValue)}\n";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => _value = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        internal void Load(T value) => _value = Clamp(value);
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            // With saveOnInit, this writes the file at once, before anything is read, so an
            // existing file loses its values. BepInEx instead reloads an existing file and saves
            // only when there is none.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.FirstOrDefault(e => e.Definition == def) is ConfigEntry<T> old) return old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            // An enum fails Convert.ChangeType from a string here and keeps its default, while
            // BepInEx's type converter parses enum names.
            if (Read().TryGetValue(def, out string text))
                try { entry.Load((T)(typeof(T) == typeof(string) ? text : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture))); }
                catch (Exception) { }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys that were read from the file but never bound are
        /// dropped. BepInEx keeps these as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            string text = _owner == null ? "" : $"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n";
            foreach (var section in _entries.GroupBy(e => e.Definition.Section))
                text += $"\n[{section.Key}]\n" + string.Concat(section.Select(e => "\n" + e.Text()));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text);
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        private Dictionary<ConfigDefinition, string> _file;
        private Dictionary<ConfigDefinition, string> Read()
        {
            if (_file != null) return _file;
            _file = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string line in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()) : [])
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && eq > 0) _file[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return _file;
        }

        internal static string Show(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
