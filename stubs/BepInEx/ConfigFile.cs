// Stand-in for BepInEx.Configuration: a ConfigFile that binds typed entries to a plain text file of
// [Section] blocks and "Key = value" lines, with Save and Reload. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            Section = section; Key = key; Description = description; Value = defaultValue;
        }

        public override string GetSerializedValue() => Convert.ToString(Value, CultureInfo.InvariantCulture);
        public override void SetSerializedValue(string value) => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        private Dictionary<string, string> m_fileValues = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>A value already in the file wins over the default; a new entry is written out.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (m_entries.TryGetValue(section + "." + key, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            m_entries[section + "." + key] = entry;
            if (m_fileValues.TryGetValue(section + "." + key, out string raw)) Apply(entry, raw);
            else Save();
            return entry;
        }

        /// <summary>Reads the file again, so edits made since are taken up.</summary>
        public void Reload()
        {
            m_fileValues = new Dictionary<string, string>();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath))
            {
                string t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2).Trim(); continue; }
                int eq = t.IndexOf('=');
                if (eq > 0) m_fileValues[section + "." + t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
            }
            foreach (var pair in m_entries)
                if (m_fileValues.TryGetValue(pair.Key, out string raw)) Apply(pair.Value, raw);
        }

        private static void Apply(ConfigEntryBase entry, string raw)
        {
            try { entry.SetSerializedValue(raw); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { }
        }

        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            var sorted = new List<ConfigEntryBase>(m_entries.Values);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Section + "." + a.Key, b.Section + "." + b.Key));
            foreach (ConfigEntryBase e in sorted)
            {
                if (e.Section != section) { section = e.Section; text.Append("[").Append(section).Append("]\n\n"); }
                // BepInEx also writes "Setting type" and "Default value" comment lines for each
                // entry; this stub writes only the description line and the value.
                if (!string.IsNullOrEmpty(e.Description)) text.Append("## ").Append(e.Description).Append("\n");
                text.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            // The stub rewrites the file from bound entries alone. BepInEx keeps the keys in the
            // file that nothing has bound and writes them back, but this stub drops them on save.
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
