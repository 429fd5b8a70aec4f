// Stand-in for the mod loader's config file (BepInEx.Configuration): entries are read back from
// the file ("[Section]", "Key = value") and every bound entry is saved there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration {
    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), string> descriptions = new Dictionary<(string, string), string>();

        public ConfigFile(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim())) {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            if (values.TryGetValue((section, key), out string text)) entry.BoxedValue = text;
            descriptions[(section, key)] = description;
            Save(entry);
            return entry;
        }

        internal void Save(ConfigEntryBase entry) {
            values[(entry.Section, entry.Key)] = entry.BoxedValue;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.GroupBy(v => v.Key.Section).SelectMany(group => new[] { "[" + group.Key + "]" }
                .Concat(group.SelectMany(v => descriptions.TryGetValue(v.Key, out string about) ? new[] { "## " + about, v.Key.Key + " = " + v.Value } : new[] { v.Key.Key + " = " + v.Value }))
                .Append("")));
        }
    }

    public abstract class ConfigEntryBase {
        public string Section { get; }
        public string Key { get; }
        protected ConfigEntryBase(string section, string key) { Section = section; Key = key; }
        /// <summary>The value as the file writes it.</summary>
        public abstract string BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase {
        private readonly ConfigFile file;
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue) : base(section, key) { this.file = file; value = defaultValue; }

        public T Value {
            get => value;
            set {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Save(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string BoxedValue {
            get => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
