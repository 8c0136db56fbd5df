// Stand-in for BepInEx 5: plugin attributes, the plugin base class, paths under a game folder,
// the chainloader that loads the plugin DLLs, log sources and config files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    // The chainloader orders the plugins by it; the minimum version is not checked here.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ConfigPath { get; private set; }

        internal static void SetGameRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the host's own plugin first (its version replaced when one is given), then every
        // plugin in the DLLs under BepInEx/plugins, each once the plugins it depends on are loaded.
        public static void Start(string gameRoot, Type hostPlugin, Version hostVersion = null)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            PluginInfos.Clear();
            var pending = new List<Type>();
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                pending.AddRange(LoadAssembly(file).GetTypes().Where(t => !t.IsAbstract &&
                    typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null));
            var manager = new GameObject("BepInEx_Manager");
            Load(manager, hostPlugin, hostVersion);
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.ContainsKey(d.DependencyGUID)));
                if (ready == null)
                {
                    foreach (var type in pending) Log.LogError("Skipping " + type.FullName + ": a dependency is missing.");
                    break;
                }
                pending.Remove(ready);
                Load(manager, ready, null);
            }
        }

        // An assembly that the process already knows by name (a test host's own reference) is
        // used as it is, so its types stay the same.
        private static Assembly LoadAssembly(string file)
        {
            try { return Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }

        private static void Load(GameObject manager, Type type, Version version)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (version != null) metadata = new BepInPlugin(metadata.GUID, metadata.Name, version.ToString());
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Where every log source writes.
        public static TextWriter Output { get; set; } = Console.Out;
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Logger.Output.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        /// <summary>
        /// This only stores the bounds and accepts any pair. BepInEx's AcceptableValueRange rejects
        /// a minimum above its maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public T[] AcceptableValues { get; }
    }

    // A .cfg file: [Section] lines and "Key = value" lines. A key missing from the file gets its
    // default written; a value set while the game runs is saved at once.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // Binding the same section and key again makes a new entry that replaces the first.
            // BepInEx returns the entry already bound instead.
            entries[(section, key)] = entry;
            if (values.TryGetValue((section, key), out var text)) entry.Load(text);
            else Save(entry);
            return entry;
        }

        internal void Save(ConfigEntryBase changed)
        {
            values[(changed.Section, changed.Key)] = changed.GetSerializedValue();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path))
                foreach (var section in values.GroupBy(v => v.Key.Item1))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var value in section)
                    {
                        // Only the description is written above a key. BepInEx also writes a
                        // setting type line and a default value line.
                        if (entries.TryGetValue(value.Key, out var entry)) writer.WriteLine("## " + entry.Description?.Description);
                        writer.WriteLine(value.Key.Item2 + " = " + value.Value);
                    }
                    writer.WriteLine();
                }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() =>
            BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that does not convert throws here. BepInEx logs a warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = Parse(text);

        internal abstract void Load(string text);

        protected abstract object Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Every set saves the file, even when the value is unchanged, and never clamps to
            // AcceptableValues. BepInEx clamps first and does nothing when the new value equals
            // the current one.
            set { this.value = value; file.Save(this); }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(string text) => value = (T)Parse(text);

        /// <summary>
        /// Convert.ChangeType handles targets such as bool, int, float and string, but not enums,
        /// so an enum setting cannot load or be set here. BepInEx's converter parses enums.
        /// </summary>
        protected override object Parse(string text) => Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}
