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
        readonly List<(string Section, string Key, string Description, Type Type, object Default, Func<object> Value)> entries =
            new List<(string, string, string, Type, object, Func<object>)>();

        public ConfigFile(string configFilePath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configFilePath;
            owner = ownerMetadata;
            if (!File.Exists(configFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configFilePath))
            {
                string line = raw.Trim();
                int at = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && at > 0) read[section + "\n" + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        // A value already in the file is read back; the file is written with every bound setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            // Binding a section and key a second time adds a second entry, and Save then writes
            // that key twice; BepInEx hands back the entry already bound instead.
            entries.Add((section, key, description, typeof(T), defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound settings are written, so a key read from the file that nothing has bound is
        /// dropped; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (var e in section)
                    text.Append($"\n## {e.Description}\n# Setting type: {e.Type.Name}\n# Default value: {Text(e.Default)}\n{e.Key} = {Text(e.Value())}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; value = defaultValue; }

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
    }
}
