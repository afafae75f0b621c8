// Stand-in for the BepInEx loader (not BepInEx's code), written from the plug-in's calls: a setting's
// definition and description, and its entry in a ConfigFile.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>A setting's place in its file: equal when section and key are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// This stub accepts any section and key, even null, whereas BepInEx throws for null, for
        /// whitespace at either end and for characters such as '=' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>Anything a mod attaches, e.g. ConfigurationManager's attributes.</summary>
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>Set through the typed setter, so the value is clamped and the events raised.</summary>
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // Unlike BepInEx, which throws when the acceptable values' type differs from the
            // setting's type, this stub accepts any pairing.
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Text that doesn't convert to the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            object converted;
            // Text that fails to convert is dropped silently here; BepInEx also keeps the old
            // value but logs a warning.
            try { converted = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { return; }
            BoxedValue = converted;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after the value has changed, before the file's SettingChanged.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value,
            ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(value);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        private T Clamp(T value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable != null ? (T)acceptable.Clamp(value) : value;
        }
    }
}
