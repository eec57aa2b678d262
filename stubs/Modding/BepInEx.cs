// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// Config and Logger, the configuration file (BepInEx.Configuration) and the chain loader that finds
// a plug-in in an assembly, checks its hard dependencies and starts it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; internal set; }
        protected ManualLogSource Logger { get; private set; }
        internal static (ConfigFile config, ManualLogSource logger)? Preparing;
        /// <summary>
        /// A plug-in built outside Chainloader.Load keeps Config and Logger null here, whereas
        /// BepInEx's constructor makes both itself from the plug-in's attribute.
        /// </summary>
        protected BaseUnityPlugin() { if (Preparing is var (config, logger)) { Config = config; Logger = logger; } }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        /// <summary>Stand-in: ids that count as loaded without a plug-in object (the R2API modules).</summary>
        public static readonly HashSet<string> Provided = new HashSet<string>();

        /// <summary>Loads the plug-in in an assembly as BepInEx does: the BaseUnityPlugin with [BepInPlugin],
        /// its hard dependencies checked, added to a new GameObject with Config and Logger set, so Awake runs.</summary>
        public static BaseUnityPlugin Load(Assembly assembly, string configFolder)
        {
            Type type = assembly.GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                ?? throw new InvalidOperationException("No BaseUnityPlugin with [BepInPlugin] in " + assembly.GetName().Name);
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            // A missing hard dependency throws here, while the BepInEx chain loader logs it, skips
            // that plug-in and loads plug-ins in dependency order.
            foreach (BepInDependency d in type.GetCustomAttributes<BepInDependency>())
                if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Provided.Contains(d.DependencyGUID) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    throw new InvalidOperationException($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {d.DependencyGUID}");
            // Each plug-in gets its own GameObject named by its GUID here; BepInEx adds every
            // plug-in to one shared manager object.
            var go = new GameObject(meta.GUID);
            Engine.Persist(go);
            // The file is written at once here; BepInEx makes a plug-in's config with saveOnInit
            // false, so its file appears only when a setting is first bound.
            var config = new ConfigFile(Path.Combine(configFolder, meta.GUID + ".cfg"), true);
            var logger = new ManualLogSource(meta.Name);
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            // BepInEx creates the component with its Config and Logger ready before Awake.
            BaseUnityPlugin.Preparing = (config, logger);
            int errors = Engine.Errors.Count;
            try { info.Instance = (BaseUnityPlugin)go.AddComponent(type); }
            finally { BaseUnityPlugin.Preparing = null; }
            if (Engine.Errors.Count > errors) throw new InvalidOperationException($"{meta.Name} failed in Awake", Engine.Errors[errors]);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Stand-in: where the log goes; the console by default.</summary>
        public static Action<string, string, object> Sink = (source, level, data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object data) => Sink(SourceName, "Info", data);
        public void LogWarning(object data) => Sink(SourceName, "Warning", data);
        public void LogError(object data) => Sink(SourceName, "Error", data);
        public void LogDebug(object data) => Sink(SourceName, "Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type type) { ValueType = type; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// Unlike BepInEx, a minimum that is not below the maximum is not refused.
        /// </summary>
        public AcceptableValueRange(T min, T max) : base(typeof(T)) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
        public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags; }
    }

    public class ConfigDefinition
    {
        public string Section { get; } public string Key { get; }
        /// <summary>
        /// Section and key are not checked here; BepInEx refuses ones holding characters such as
        /// '=', '[', ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? new ConfigDescription(""); }
        protected object Clamp(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description) { value = (T)Clamp(defaultValue); }
        public T Value
        {
            get => value;
            set { T v = (T)Clamp(value); if (Equals(v, this.value)) return; this.value = v; ConfigFile.Save(); SettingChanged?.Invoke(this, EventArgs.Empty); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A BepInEx config file: sections of "Key = Value" lines with their descriptions as comments.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }
        public IEnumerable<ConfigEntryBase> Entries => entries;
        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // A key already bound with another type gets a second entry here; BepInEx casts the
            // existing entry and so throws.
            if (entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (stored.TryGetValue((section, key), out string text))
            {
                // Text is converted with Convert.ChangeType rather than BepInEx's own TOML type
                // converter.
                try { entry.BoxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public void Save()
        {
            if (entries.Count == 0 && stored.Count == 0 && File.Exists(ConfigFilePath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var text = new StringBuilder();
            // Only bound entries are written, so lines read from the file but never bound are
            // dropped; BepInEx writes such orphaned entries back.
            foreach (var group in entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description)) text.Append("## ").AppendLine(e.Description.Description);
                    text.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.Append(e.Definition.Key).Append(" = ").AppendLine(Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
