// Stand-in for BepInEx's ConfigFile and ConfigEntry (BepInEx can't be had here): settings kept in a .cfg text file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<(string Section, string Key, string Description, ConfigEntryBase Entry)> entries = new List<(string, string, string, ConfigEntryBase)>();

        public ConfigFile(string configFilePath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configFilePath;
            owner = ownerMetadata;
            if (!File.Exists(configFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int at = line.IndexOf('=');
                    read[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        // A value already in the file is read back; the file is written with every bound setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.SetQuietly((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { }
            }
            entries.Add((section, key, description, entry));
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}");
            text.AppendLine($"## Plugin GUID: {owner?.GUID}");
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    text.AppendLine().AppendLine("## " + e.Description);
                    text.AppendLine("# Setting type: " + e.Entry.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.Text(e.Entry.DefaultValue));
                    text.AppendLine(e.Key + " = " + ConfigEntryBase.Text(e.Entry.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }
        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; this.defaultValue = value = defaultValue; }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => defaultValue;
        public override object BoxedValue => value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.Save();
            }
        }

        internal void SetQuietly(T newValue) => value = newValue;
    }
}
