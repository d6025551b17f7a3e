// Stand-in for the loader's configuration: a plug-in's settings file, its entries and their text form (own code, written from the plug-in's callers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This record does not check the section or key for forbidden characters, whereas BepInEx's
    /// ConfigDefinition throws an ArgumentException for them.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            if (value is bool b) return b ? "true" : "false";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        // A value that does not read as the setting's type leaves the setting as it was.
        public void SetSerializedValue(string value)
        {
            // In this stub a value that fails to parse is dropped silently, whereas BepInEx logs a
            // warning naming the setting.
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : SettingType == typeof(string) ? value
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;

        public T Value
        {
            get => value;
            // Every set stores the value and saves, even when the value is unchanged, whereas
            // BepInEx skips unchanged values, applies acceptable-value limits and raises
            // SettingChanged before saving.
            set
            {
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // Settings file "<path>": [Section] lines, "## description" comments, "Key = value" lines.
    // Values read from the file for keys not bound yet wait as orphans and apply when bound.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (orphans.Remove(definition, out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        /// <summary>
        /// The file gets no plug-in header and no setting type or default value lines, which
        /// BepInEx writes above each entry.
        /// </summary>
        public void Save()
        {
            StringBuilder b = new StringBuilder();
            var all = entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue(), e.Value.Description))
                .Concat(orphans.Select(o => (o.Key, Text: o.Value, Description: (string)null)));
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                b.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description))
                        foreach (string line in e.Description.Split('\n')) b.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    b.Append(e.Key.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
