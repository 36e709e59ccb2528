// Stand-in for the mod loader's settings (not the loader itself): "[Section]" / "Key = Value" files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Bounds are stored unchecked here; BepInEx throws an ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract string GetSerializedValue();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            m_file = file;
            m_value = value;
        }

        public event EventHandler SettingChanged;

        // Kept within its range; a change is saved and raises SettingChanged.
        public T Value
        {
            get => m_value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                m_file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // What the file held when it was read, by section and key.
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored: a missing file is not written until a Bind or Save, while
            // BepInEx writes it at once when saveOnInit is true.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value written in the file before the start is the one bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            // A second Bind of the same section and key adds another entry here; BepInEx returns
            // the entry already bound.
            m_entries.Add(entry);
            if (m_read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            // Only bound entries are written, so keys read from the file but never bound are
            // dropped; BepInEx keeps and rewrites them.
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in section)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
