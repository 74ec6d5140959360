// Stand-in for the BepInEx plug-in loader's configuration (BepInEx.Configuration): a .cfg text file of
// [Section]s with "Key = Value" lines, each bound entry written with its description ("## ") and metadata
// comments ("# Setting type", "# Default value", "# Acceptable value range"). Entries found in the file but
// not bound keep their text and are written back. Written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Where an entry lives: its section and key.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section ?? "";
            Key = key ?? "";
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    }

    /// <summary>
    /// What the values of an entry may be; the entry clamps every value it is given.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Values from MinValue to MaxValue, both included.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("the maximum is below the minimum");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0)
            {
                return MinValue;
            }
            return v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
        }
    }

    /// <summary>
    /// The text written above an entry, and the values it accepts.
    /// </summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>
    /// One bound setting, untyped.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
    }

    /// <summary>
    /// One bound setting. Setting Value clamps it to the accepted values and, when the file saves on
    /// every change, writes the file.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = Accept(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                T accepted = Accept(value);
                if (EqualityComparer<T>.Default.Equals(accepted, this.value))
                {
                    return;
                }
                this.value = accepted;
                ConfigFile.OnValueSet();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Accept(T v)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        }

        // Loading from the file: no save.
        internal void Load(T v)
        {
            value = Accept(v);
        }
    }

    /// <summary>
    /// A config file on disk. Construction reads it when it exists; Bind returns the stored value
    /// when the file had one; Save writes every entry, sections in name order.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet, in file order.
        private readonly List<KeyValuePair<ConfigDefinition, string>> orphans = new List<KeyValuePair<ConfigDefinition, string>>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = entries.Find(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                // A second Bind of the same setting gets the same entry (a different type throws).
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            int stored = orphans.FindIndex(o => o.Key.Equals(definition));
            if (stored >= 0)
            {
                if (TryParse(orphans[stored].Value, typeof(T), out object parsed))
                {
                    entry.Load((T)parsed);
                }
                orphans.RemoveAt(stored);
            }
            entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            IEnumerable<string> sections = entries.Select(e => e.Definition.Section)
                .Concat(orphans.Select(o => o.Key.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                {
                    text.Append('\n');
                    if (entry.Description.Description.Length > 0)
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        }
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ToText(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(entry.Definition.Key).Append(" = ").Append(ToText(entry.BoxedValue)).Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans.Where(o => o.Key.Section == section))
                {
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                }
                text.Append('\n');
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnValueSet()
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        // Every "Key = Value" line is kept as text under the section above it; comments are skipped.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                orphans.RemoveAll(o => o.Key.Equals(definition));
                orphans.Add(new KeyValuePair<ConfigDefinition, string>(definition, line.Substring(equals + 1).Trim()));
            }
        }

        // Numbers in the invariant culture, bools in lower case, enums by name.
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case bool b:
                    return b ? "true" : "false";
                case IFormattable formattable:
                    return value is Enum ? value.ToString() : formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            if (type.IsEnum)
            {
                bool ok = Enum.TryParse(type, text, true, out object parsed);
                value = parsed;
                return ok;
            }
            if (type == typeof(bool))
            {
                bool ok = bool.TryParse(text, out bool parsed);
                value = parsed;
                return ok;
            }
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }
    }
}
