// A stand-in for BepInEx's configuration: settings bound to a .cfg file. Bind reads a saved value
// back, a change is saved and raises SettingChanged, and lines no Bind claims stay as orphans.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// Takes any section and key; BepInEx's constructor throws ArgumentException for a name
        /// holding a character such as =, [ or ], or one with leading or trailing whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition o) { return o != null && o.Section == Section && o.Key == Key; }
        public override bool Equals(object o) { return Equals(o as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No checks here; BepInEx throws when either bound is null or minValue is not below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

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

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; Description = description;
        }

        internal string Serialized() { return TypeConverter.Write(BoxedValue); }
        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                var v = Clamp(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        T Clamp(T v) { return Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v); }

        internal override void SetSerializedValue(string text)
        {
            object v;
            // Text that fails to parse is dropped silently, and parsed text is set without raising
            // SettingChanged; BepInEx logs a warning for the first and, for the second, sets
            // BoxedValue, which raises the event.
            if (TypeConverter.TryRead(text, typeof(T), out v)) value = Clamp((T)v);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Lines of the file that no Bind has claimed; Save writes them back.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                ConfigEntryBase e;
                if (entries.TryGetValue(def, out e)) e.SetSerializedValue(text);
                else OrphanedEntries[def] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase old;
            if (entries.TryGetValue(def, out old)) return (ConfigEntry<T>)old;
            // Any T is bound here; BepInEx throws ArgumentException for a type its converter
            // cannot handle.
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription ?? new ConfigDescription(""));
            entries[def] = e;
            string text;
            if (OrphanedEntries.TryGetValue(def, out text))
            {
                e.SetSerializedValue(text);
                OrphanedEntries.Remove(def);
            }
            if (SaveOnConfigSet) Save();
            return e;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public void Save()
        {
            var sections = entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Values.Where(x => x.Definition.Section == section))
                {
                    // Only the description is written; BepInEx also writes a file header and lines
                    // giving each setting's type, default and acceptable values.
                    if (e.Description.Description.Length > 0) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.Serialized()).Append("\n\n");
                }
                foreach (var o in OrphanedEntries.Where(x => x.Key.Section == section))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), Encoding.UTF8);
        }
    }

    /// <summary>Values as the file writes them: invariant numbers, lower-case bools, enum names.</summary>
    static class TypeConverter
    {
        internal static string Write(object v)
        {
            if (v is bool b) return b ? "true" : "false";
            if (v is IFormattable f && !(v is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            // A newline in a string is saved as a space, so it is not read back; BepInEx escapes
            // it and restores it on reading.
            return (v ?? "").ToString().Replace("\n", " ");
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
