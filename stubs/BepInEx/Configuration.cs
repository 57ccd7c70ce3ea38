// Stand-in for BepInEx.Configuration's ConfigFile and ConfigEntry<T>: a real .cfg text file of
// "[Section]" headers and "Key = value" lines; Bind returns the saved value, or the default when there is none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Where an entry lives in the file.</summary>
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>The text written above an entry.</summary>
    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }
    }

    /// <summary>One setting of a config file, without its type.</summary>
    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile configFile;
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Fired when the value changes.</summary>
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            this.configFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        /// <summary>Called after the value changed: fires SettingChanged and saves the file.</summary>
        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            configFile.Save();
        }

        /// <summary>The value as written in the file (invariant culture; a Vector3 as "x, y, z").</summary>
        internal string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        /// <summary>Sets the value from its text in the file (as a configuration manager does).</summary>
        public void SetSerializedValue(string text) => BoxedValue = ConfigFile.FromText(text, SettingType);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A config file on disk. Lines that no entry is bound to are kept and written back.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // "Section\nKey" -> value text, for what was read from the file and is not bound yet.
        private readonly Dictionary<string, string> unbound = new Dictionary<string, string>();
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        /// <summary>The entry at section/key: the one bound before, or a new one holding the saved value
        /// (the default when the file has none). Writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase old = this[section, key];
            if (old != null) return (ConfigEntry<T>)old;

            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
            entries.Add(entry);
            string text;
            if (unbound.TryGetValue(section + "\n" + key, out text))
            {
                unbound.Remove(section + "\n" + key);
                loading = true;
                try { entry.SetSerializedValue(text); }
                catch (Exception) { }   // a value that does not parse leaves the default
                loading = false;
            }
            Save();
            return entry;
        }

        /// <summary>The entry bound at section/key; null when none is.</summary>
        public ConfigEntryBase this[string section, string key] =>
            entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                unbound[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every entry, and every unbound line read before, grouped by section.</summary>
        public void Save()
        {
            if (loading) return;
            var lines = new List<(string section, string key, string text)>();
            foreach (ConfigEntryBase e in entries)
            {
                var sb = new StringBuilder();
                foreach (string d in e.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                lines.Add((e.Definition.Section, e.Definition.Key, sb.ToString()));
            }
            foreach (KeyValuePair<string, string> kv in unbound)
            {
                string[] parts = kv.Key.Split('\n');
                lines.Add((parts[0], parts[1], parts[1] + " = " + kv.Value + "\n"));
            }

            var file = new StringBuilder();
            foreach (var group in lines.GroupBy(l => l.section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                file.Append('[').Append(group.Key).Append("]\n");
                foreach (var l in group.OrderBy(l => l.key, StringComparer.Ordinal)) file.Append('\n').Append(l.text);
                file.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, file.ToString());
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case Vector3 v: return ToText(v.x) + ", " + ToText(v.y) + ", " + ToText(v.z);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                string[] p = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return new Vector3((float)FromText(p[0].Trim(), typeof(float)), (float)FromText(p[1].Trim(), typeof(float)),
                    (float)FromText(p[2].Trim(), typeof(float)));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
