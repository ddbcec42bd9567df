// Stand-in for the plug-in loader's settings (BepInEx.Configuration): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here; BepInEx's ConfigDefinition throws for characters
        /// the file format can't hold, such as '=' or line breaks, and for surrounding whitespace.
        /// A key such as "a=b" is accepted and written, but Reload splits it at the first '=', so
        /// it comes back as key "a" with value "b = …" and becomes an orphan.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigEntryBase.Write(MinValue) + " to " + ConfigEntryBase.Write(MaxValue);
    }

    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // The warning goes straight to the console and not through ManualLogSource, so
            // StubLogged handlers never see it; BepInEx reports it through its own logger.
            try { BoxedValue = Read(value, SettingType); }
            catch (Exception) { Console.WriteLine("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value); }
        }

        public void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description)) text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + Write(DefaultValue));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        public static string Write(object value) => value switch
        {
            null => "",
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        public static object Read(string text, Type type)
        {
            text = text.Trim();
            // Strings are read and written as raw text; BepInEx escapes and unescapes them (line
            // breaks, backslashes), so here a value that holds a line break splits across lines of
            // the file and is cut short on reload.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Any type that Convert.ChangeType handles is read, and Bind takes any T, whereas
            // BepInEx's Bind throws for a type its converter doesn't support. Here an unsupported
            // type is accepted and fails only when a stored value is parsed, which logs a warning
            // and keeps the default.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = (T)DefaultValue;
        }

        public event EventHandler SettingChanged;

        // Setting clamps to the acceptable values; a change raises SettingChanged and saves the file
        // when the file saves on set.
        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    // A settings file "<folder>/<GUID>.cfg" in plain INI form: "[Section]", "## description" and
    // "# ..." comment lines, then "Key = Value". Read at construction (values kept until their entry is
    // bound), written on each new bind, on a changed value (SaveOnConfigSet) and on Save().
    public partial class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> bindOrder = new List<ConfigDefinition>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        static readonly Dictionary<string, ConfigFile> opened = new Dictionary<string, ConfigFile>();

        // A plug-in's file: one object per path for the whole process, so entries a mod keeps in
        // statics stay live across a loader restart; re-opening is a fresh start for them (defaults,
        // then the file's values).
        public static ConfigFile StubOpen(string configPath, BepInPlugin ownerMetadata)
        {
            string path = Path.GetFullPath(configPath);
            if (!opened.TryGetValue(path, out var file)) return opened[path] = new ConfigFile(path, ownerMetadata);
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            foreach (var entry in file.entries.Values) entry.BoxedValue = entry.DefaultValue;
            file.SaveOnConfigSet = save;
            if (File.Exists(path)) file.Reload();
            else file.OrphanedEntries.Clear();
            return file;
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            bindOrder.Add(configDefinition);
            if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
            {
                OrphanedEntries.Remove(configDefinition);
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(stored);
                SaveOnConfigSet = save;
            }
            Save();
            return entry;
        }

        // Reads the file: values of bound entries are set, the rest are kept for a later Bind.
        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
            SaveOnConfigSet = save;
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            var sections = bindOrder.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]");
                text.AppendLine();
                foreach (var definition in bindOrder.Where(d => d.Section == section))
                {
                    var entry = entries[definition];
                    entry.WriteDescription(text);
                    text.AppendLine(definition.Key + " = " + entry.GetSerializedValue());
                    text.AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    text.AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        public void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }
}
