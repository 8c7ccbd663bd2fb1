/*
 * Stand-in for BepInEx.Configuration: a ConfigFile that reads the values already saved in its .cfg
 * file, binds entries that start from those values (or from their defaults), clamps them to an
 * AcceptableValueRange, writes the file after each bind or change, and raises SettingChanged when
 * an entry's Value changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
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

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueConverter.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            BoxedValue = ConfigValueConverter.FromText(value, SettingType);
        }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(typedValue, clamped))
                {
                    return;
                }

                typedValue = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void LoadValue(T value)
        {
            typedValue = (T)ClampValue(value);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> savedValues = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                ReadSavedValues();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public IEnumerable<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (savedValues.TryGetValue(definition, out string text))
            {
                try
                {
                    entry.LoadValue((T)ConfigValueConverter.FromText(text, typeof(T)));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // An unreadable saved value leaves the default in place, as BepInEx does.
                }
            }

            entries[definition] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            string currentSection = null;
            var ordered = new List<ConfigEntryBase>(entries.Values);
            ordered.Sort((a, b) => string.CompareOrdinal(a.Definition.Section, b.Definition.Section));
            foreach (ConfigEntryBase entry in ordered)
            {
                if (entry.Definition.Section != currentSection)
                {
                    currentSection = entry.Definition.Section;
                    text.Append('[').Append(currentSection).AppendLine("]").AppendLine();
                }

                text.Append("## ").AppendLine(entry.Description.Description);
                text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                text.Append("# Default value: ").AppendLine(ConfigValueConverter.ToText(entry.DefaultValue, entry.SettingType));
                if (entry.Description.AcceptableValues != null)
                {
                    text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                }

                text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }

        private void ReadSavedValues()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split > 0)
                {
                    savedValues[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
    }

    /// <summary>
    /// Text forms of the setting types the plug-in binds: bool, numbers, strings, enums by name and
    /// colours as RRGGBBAA hex.
    /// </summary>
    internal static class ConfigValueConverter
    {
        public static string ToText(object value, Type type)
        {
            if (type == typeof(Color))
            {
                var color = (Color)value;
                return ToHexByte(color.r) + ToHexByte(color.g) + ToHexByte(color.b) + ToHexByte(color.a);
            }

            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8)
                {
                    throw new FormatException("Colour must be RRGGBB or RRGGBBAA: " + text);
                }

                float Channel(int index) => index < hex.Length
                    ? byte.Parse(hex.Substring(index, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f
                    : 1f;
                return new Color(Channel(0), Channel(2), Channel(4), Channel(6));
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string ToHexByte(float channel) => ((byte)Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
    }
}
