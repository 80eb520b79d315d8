// Stand-in for BepInEx's BepInEx.Configuration.ConfigFile: one .cfg file of settings. Read when made,
// written on Bind and whenever a setting changes; values the file holds for settings not bound (yet)
// are kept and written back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly object _ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values in the file whose setting is not bound: used when it is bound, written back until then.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _loading;

        /// <summary>The file's full path.</summary>
        public string ConfigFilePath { get; }

        /// <summary>Save the file whenever a setting changes (on by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            if (!Path.IsPathRooted(configPath)) configPath = Path.Combine(Paths.BepInExRootPath, configPath);
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // ------------------------------------------------------------------ the settings

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public int Count
        {
            get { lock (_ioLock) return _entries.Count; }
        }

        /// <summary>The bound settings (a copy, so binding while enumerating is safe).</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_ioLock) copy = _entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The setting under that section and key: made with the default (or the value the file holds)
        /// the first time, the same entry after that. The file is then saved.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!ValueText.Supported(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: bool, numbers, string, enums, KeyboardShortcut");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException("The setting " + configDefinition + " is already bound with the type " + existing.SettingType.Name);
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out var text))
                {
                    entry.Load(text);
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        // A setting's value changed: the file is saved (unless it is being read).
        internal void OnSettingChanged(object sender, ConfigEntryBase changedSetting)
        {
            if (_loading || !SaveOnConfigSet) return;
            // A file that cannot be written leaves the new value in place (and says so).
            try { Save(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                BepInEx.Logging.Logger.Core.LogError("Could not save " + ConfigFilePath + ": " + e.Message);
            }
        }

        // ------------------------------------------------------------------ the file

        /// <summary>Reads the file again: bound settings take its values (raising SettingChanged), the rest are kept.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                var read = new List<KeyValuePair<ConfigDefinition, string>>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    read.Add(new KeyValuePair<ConfigDefinition, string>(def, value));
                }
                _loading = true;
                try
                {
                    foreach (var kv in read)
                    {
                        if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
                        else _orphans[kv.Key] = kv.Value;
                    }
                }
                finally { _loading = false; }
            }
        }

        /// <summary>Writes every setting (bound or only read) to the file, sections and keys in order.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                    sb.Append('\n');
                }
                var all = _entries.Keys.Concat(_orphans.Keys);
                foreach (var section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var def in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (_entries.TryGetValue(def, out var entry)) entry.Write(sb);
                        else sb.Append(def.Key).Append(" = ").Append(_orphans[def]).Append('\n');
                        sb.Append('\n');
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
