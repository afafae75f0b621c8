// Stand-in for the BepInEx loader (not BepInEx's code), written from the plug-in's calls: a mod's
// .cfg file with its bound entries, read, written and reloaded in the form BepInEx 5 writes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        /// <summary>BepInEx.cfg in the config folder; the host sets it.</summary>
        public static ConfigFile CoreConfig { get; set; }

        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values in the file that no entry has been bound to: kept, and written back.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } =
            new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        /// <summary>While true, every change of an entry's value saves the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => _entries.Count;

        /// <summary>Raised after any entry's value has changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The same definition bound again gives the same entry. A value already in the file
        /// replaces the default when it converts to T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;

            T value = defaultValue;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                try { value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T)); }
                catch (Exception) { }
                OrphanedEntries.Remove(definition);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, value, configDescription);
            _entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again: bound entries take its values, the rest become orphaned values.
        /// Nothing is saved while the values are applied.
        /// </summary>
        public void Reload()
        {
            var values = Read(ConfigFilePath);
            OrphanedEntries.Clear();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (var kv in values)
                {
                    if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
                    else OrphanedEntries[kv.Key] = kv.Value;
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        // "[Section]" starts a section, "Key = value" is a value, '#' starts a comment line.
        private static Dictionary<ConfigDefinition, string> Read(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>Writes every entry and orphaned value, sections and keys in ordinal order.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_ownerMetadata != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                sb.AppendLine("## Plugin GUID: " + _ownerMetadata.GUID);
                sb.AppendLine();
            }

            var definitions = _entries.Keys.Concat(OrphanedEntries.Keys)
                .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            string section = null;
            foreach (var definition in definitions)
            {
                if (definition.Section != section)
                {
                    section = definition.Section;
                    sb.AppendLine("[" + section + "]");
                    sb.AppendLine();
                }
                if (_entries.TryGetValue(definition, out var entry)) WriteEntry(sb, entry);
                else sb.AppendLine(definition.Key + " = " + OrphanedEntries[definition]);
                sb.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        private static void WriteEntry(StringBuilder sb, ConfigEntryBase entry)
        {
            var type = entry.SettingType;
            string description = entry.Description.Description;
            if (description.Length > 0)
                foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                    sb.AppendLine("## " + line);
            sb.AppendLine("# Setting type: " + type.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, type));
            if (entry.Description.AcceptableValues != null)
                sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            else if (type.IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(type)));
            if (type.IsEnum && type.IsDefined(typeof(FlagsAttribute), false))
                sb.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
