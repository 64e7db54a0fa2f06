// Stand-in for the mod loader's configuration: a real INI-like file per plug-in, entries bound to typed
// settings, change events, and the keys in the file that nothing bound kept as orphaned entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes an empty one in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException for it; this stub also takes no tags
            // argument.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub makes no checks on the bounds, whereas BepInEx's AcceptableValueRange throws
        /// when a bound is null or when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class SettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed entry passed in is dropped in this stub, so the arguments carry nothing.
        /// BepInEx's SettingChangedEventArgs keeps it as ChangedSetting, so handlers of
        /// ConfigFile.SettingChanged there can tell which setting changed, and here they cannot.
        /// </summary>
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        /// <summary>Sets the value from its text as the file holds it (events and save as for Value); text that does not parse is ignored.</summary>
        public void SetSerializedValue(string value) => Load(value, true);

        internal void Load(string text, bool notify)
        {
            try { Assign(ConfigFile.Read(text, SettingType), notify); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                new ManualLogSource("Config").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + text);
            }
        }

        internal abstract void Assign(object value, bool notify);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)(Description.AcceptableValues?.Clamp(defaultValue) ?? defaultValue);
        }

        /// <summary>Raised (sender this entry) when Value changes to a different value.</summary>
        public event EventHandler SettingChanged;

        public T Value { get => _value; set => Assign(value, true); }

        public override object BoxedValue { get => _value; set => Assign(value, true); }

        internal override void Assign(object value, bool notify)
        {
            var typed = (T)(value == null ? null : Description.AcceptableValues?.Clamp(value) ?? value);
            if (EqualityComparer<T>.Default.Equals(_value, typed)) return;
            _value = typed;
            if (!notify) return;
            ConfigFile.Changed(this);
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;

        /// <summary>Reads the file at once when it exists; saveOnInit writes it back straight away.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (line.Length > 0 && !line.StartsWith("#") && eq > 0)
                        OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Keys in the file that no Bind has claimed, with their text; written back on Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised after any bound setting's Value changes (and the file was saved).</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>The bound entry; KeyNotFoundException when nothing bound it.</summary>
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry for that key, with the file's value when it has one, else the default; binding it again returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound))
                return bound as ConfigEntry<T> ?? throw new ArgumentException(definition + " is already bound as " + bound.SettingType.Name);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out string text)) entry.Load(text, false);
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        /// <summary>Writes every bound entry and every orphaned one, by section and key; creates the folder.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            var all = _entries.Keys.Select(d => (d, e: _entries[d])).Concat(OrphanedEntries.Keys.Select(d => (d, e: (ConfigEntryBase)null)));
            foreach (var section in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (d, e) in section.OrderBy(x => x.d.Key, StringComparer.Ordinal))
                {
                    if (e != null)
                    {
                        if (e.Description.Description.Length > 0)
                            text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n')
                            .Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                        if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (e.SettingType.IsEnum)
                            text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    }
                    text.Append(d.Key).Append(" = ").Append(e != null ? e.GetSerializedValue() : OrphanedEntries[d]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        // The file's text of a value: bools lower case, numbers invariant, strings with \, newlines escaped.
        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
            KeyboardShortcut k => k.Serialize(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type != typeof(string)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            var s = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length) { c = text[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c; }
                s.Append(c);
            }
            return s.ToString();
        }
    }
}
