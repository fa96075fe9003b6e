// Stand-in for BepInEx 5: the plugin attributes, BaseUnityPlugin (Info, Logger, Config), ConfigFile with its
// file on disk (entries written with description and default, orphaned entries kept), and the log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo { public BepInPlugin Metadata { get; internal set; } public string Location { get; internal set; } public object Instance { get; internal set; } }

    /// <summary>The game's folders as BepInEx knows them; the loader sets the game root.</summary>
    public static class Paths
    {
        /// <summary>
        /// This stub defaults the root to the working directory and offers a public setter. BepInEx
        /// sets GameRootPath itself at startup from the game executable's folder, and its setter is
        /// private.
        /// </summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            if ((level & Logger.ConsoleLevels) == 0) return;
            Logger.Write(string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data));
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
    public static class Logger
    {
        /// <summary>The levels the console shows (BepInEx's default leaves Debug out).</summary>
        public static LogLevel ConsoleLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
        public static void Write(string line) => UnityEngine.EngineLoop.Output(line);
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; } public string Key { get; }
        /// <summary>
        /// This stub takes section and key unchecked. BepInEx's ConfigDefinition throws for null,
        /// for surrounding whitespace and for characters such as =, [ or ].
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); public abstract string ToDescriptionString(); }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// This stub does not check that min is below max. BepInEx's constructor throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// This stub drops the tags. BepInEx keeps them in the description's Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; } public ConfigDescription Description { get; } public ConfigFile ConfigFile { get; }
        public Type SettingType { get; } public object DefaultValue { get; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition d, Type type, object defaultValue, ConfigDescription desc) { ConfigFile = file; Definition = d; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = SettingType == typeof(bool) ? bool.Parse(value) : SettingType.IsEnum ? Enum.Parse(SettingType, value) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) { Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition d, T defaultValue, ConfigDescription desc) : base(file, d, typeof(T), defaultValue, desc) { value = defaultValue; }
        public T Value
        {
            get { return value; }
            // This stub raises no SettingChanged event. BepInEx raises it on the entry and on the
            // config file whenever the value changes.
            set { T v = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; if (Equals(v, this.value)) return; this.value = v; ConfigFile.OnSettingChanged(); }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        readonly BepInPlugin owner;
        /// <summary>Entries read from the file that nothing has bound.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string path, bool saveOnInit) : this(path, saveOnInit, null) { }
        public ConfigFile(string path, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(path); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload(); else if (saveOnInit) Save();
        }
        public void Reload()
        {
            OrphanedEntries.Clear(); string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('='); if (eq < 0) continue;
                var d = new ConfigDefinition(section, line.Substring(0, eq).Trim()); string v = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(d, out var e)) e.SetSerializedValue(v); else OrphanedEntries[d] = v;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// This stub accepts any T. BepInEx's Bind throws an ArgumentException for a type that its
        /// TOML converter cannot write.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var d = new ConfigDefinition(section, key);
            if (entries.TryGetValue(d, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, d, defaultValue, description);
            entries[d] = entry; order.Add(d);
            if (OrphanedEntries.TryGetValue(d, out string v)) { bool save = SaveOnConfigSet; SaveOnConfigSet = false; entry.SetSerializedValue(v); SaveOnConfigSet = save; OrphanedEntries.Remove(d); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.Append("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n## Plugin GUID: " + owner.GUID + "\n\n");
            var all = new List<KeyValuePair<ConfigDefinition, string>>();
            foreach (var d in order) all.Add(new KeyValuePair<ConfigDefinition, string>(d, null));
            foreach (var o in OrphanedEntries) all.Add(new KeyValuePair<ConfigDefinition, string>(o.Key, o.Value));
            var sections = new List<string>(); foreach (var p in all) if (!sections.Contains(p.Key.Section)) sections.Add(p.Key.Section);
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append("[" + section + "]\n\n");
                foreach (var p in all)
                {
                    if (p.Key.Section != section) continue;
                    if (p.Value == null)
                    {
                        var e = entries[p.Key];
                        if (!string.IsNullOrEmpty(e.Description?.Description)) text.Append("## " + e.Description.Description.Replace("\n", "\n## ") + "\n");
                        text.Append("# Setting type: " + e.SettingType.Name + "\n# Default value: " + (e.DefaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)) + "\n");
                        if (e.Description?.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                        text.Append(p.Key.Key + " = " + e.GetSerializedValue() + "\n\n");
                    }
                    else text.Append(p.Key.Key + " = " + p.Value + "\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
