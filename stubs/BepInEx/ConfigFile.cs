// Stand-in for BepInEx 5 (BepInEx.Configuration): a settings file that is really read and written.
// Format: "[Section]" headers, "Key = Value" lines, "## description" and "# ..." comment lines above each key,
// a blank line between entries; sections sorted by name, entries sorted by key. Values in the file are what
// Bind returns; values read but not bound stay in OrphanedEntries and are written back on Save.
// Value types: bool, int, float, string, enums (by name, case-insensitive) and KeyboardShortcut.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Load();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file whose setting has not been bound (yet).
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (!CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }

            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
            {
                // Binding again with another type throws ArgumentException here; BepInEx casts the
                // stored entry, so it throws InvalidCastException.
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"{definition} is already bound with type {existing.SettingType}.");
            }

            var value = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out var text))
            {
                OrphanedEntries.Remove(definition);
                // Text that does not parse leaves the default without a word; BepInEx also keeps
                // the default but logs a warning.
                value = (T)FromText(text, typeof(T), defaultValue);
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, description, value);
            _entries.Add(definition, entry);
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        // Unbinds a setting; an orphaned value with the same definition is left alone.
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public void Save()
        {
            var lines = _entries.Values.Select(entry => (entry.Definition, Text: Describe(entry)))
                .Concat(OrphanedEntries.Select(orphan => (Definition: orphan.Key, Text: $"{orphan.Key.Key} = {orphan.Value}")));
            var builder = new StringBuilder();
            foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                builder.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                foreach (var line in section.OrderBy(line => line.Definition.Key, StringComparer.Ordinal))
                {
                    builder.AppendLine(line.Text).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        internal static bool CanConvert(Type type)
        {
            // Fewer types than BepInEx, whose converter also takes the other integer widths,
            // double, decimal and Unity's Color, Vector2, Vector3, Vector4 and Quaternion; Bind
            // throws for those here.
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
                || type == typeof(KeyboardShortcut) || type.IsEnum;
        }

        internal static string ToText(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }

            if (type == typeof(float))
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }

            if (type == typeof(int))
            {
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }

            // Strings are written as they are; BepInEx escapes backslashes, quotes, tabs and line
            // breaks in them and unescapes them when reading.
            return value?.ToString() ?? string.Empty;
        }

        // Text that does not parse as the setting's type gives the default value.
        internal static object FromText(string text, Type type, object defaultValue)
        {
            text = (text ?? string.Empty).Trim();
            try
            {
                if (type == typeof(string))
                {
                    return text;
                }

                if (type == typeof(bool))
                {
                    return bool.Parse(text);
                }

                if (type == typeof(int))
                {
                    return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }

                if (type == typeof(float))
                {
                    return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }

                if (type == typeof(KeyboardShortcut))
                {
                    return KeyboardShortcut.Deserialize(text);
                }

                return Enum.Parse(type, text, true);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException)
            {
                return defaultValue;
            }
        }

        private void Load()
        {
            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var split = line.IndexOf('=');
                if (split <= 0)
                {
                    continue;
                }

                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        private static string Describe(ConfigEntryBase entry)
        {
            var builder = new StringBuilder();
            foreach (var descriptionLine in entry.Description.Description.Split('\n').Select(part => part.TrimEnd('\r')).Where(part => part.Length > 0))
            {
                builder.Append("## ").AppendLine(descriptionLine);
            }

            builder.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
            builder.Append("# Default value: ").AppendLine(ToText(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
            {
                builder.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            }
            else if (entry.SettingType.IsEnum)
            {
                builder.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
            }

            return builder.Append(entry.Definition.Key).Append(" = ").Append(ToText(entry.BoxedValue, entry.SettingType)).ToString();
        }
    }
}
