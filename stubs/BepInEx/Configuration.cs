// Stand-in for BepInEx's configuration: ConfigFile, ConfigEntry<T> and KeyboardShortcut over a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _loaded = new Dictionary<string, string>();   // "section\nkey" -> text in the file
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && eq > 0) _loaded[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            // With no entries bound yet, this writes an empty file, so values read above survive
            // only in _loaded until bound. BepInEx instead reloads the file and keeps its unbound
            // values when saving.
            if (saveOnInit) Save();
        }

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // In this stub, a key already bound under another type adds a second entry with the
            // same key.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_loaded.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.SetText(text);
                }
                catch (Exception)
                {
                    // An unreadable value keeps the default.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            // This stub writes only bound entries, so a value in the file that no key has bound is
            // dropped. BepInEx writes such orphaned values back.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.OrderBy(e => e.Key, StringComparer.Ordinal).GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description?.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.Type.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.DefaultValue));
                    text.AppendLine(entry.Key + " = " + entry.GetText()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultValue;

        internal abstract Type Type { get; }

        internal abstract string GetText();

        internal abstract void SetText(string text);

        internal static string ToText(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        // Setting saves the file.
        public T Value
        {
            get => _value;
            // In this stub, every set rewrites the file and raises no SettingChanged event, unlike
            // BepInEx's entry.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override Type Type => typeof(T);

        internal override string GetText() => ToText(_value);

        internal override void SetText(string text)
        {
            object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text)
                : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _value = (T)value;
        }
    }

    // Written as "Modifier + ... + MainKey", e.g. "F8" or "LeftAlt + Return".
    public struct KeyboardShortcut
    {
        private readonly KeyCode _main;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _main = mainKey;
            _modifiers = modifiers;
        }

        private KeyCode[] Modifiers => _modifiers ?? new KeyCode[0];

        // Main key went down this frame with every modifier held.
        public bool IsDown() => _main != KeyCode.None && Input.GetKeyDown(_main) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", Modifiers.Concat(new[] { _main }));

        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}
