// Stand-in for the BepInEx plugin loader: plugin attributes, BaseUnityPlugin, the chainloader that loads
// plugins in dependency order, log sources and listeners, and the .cfg files plugins bind settings to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plugin type without the BepInPlugin attribute leaves metadata null and fails here
            // with a NullReferenceException, where BepInEx throws an InvalidOperationException
            // that names the missing attribute.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // The chainloader registers the plugin before adding it; one made otherwise gets its own info.
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)
                ? info
                : new PluginInfo();
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static bool initialized;
        private static bool started;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static void Initialize(string rootPath)
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            Paths.BepInExRootPath = rootPath;
            Paths.ConfigPath = Path.Combine(rootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger.Listeners.Add(new ConsoleLogListener());
            Logger.Listeners.Add(new DiskLogListener(Path.Combine(rootPath, "LogOutput.log")));
            var unityLog = Logger.CreateLogSource("Unity Log");
            UnityEngine.Application.logMessageReceived += (condition, _, type) => unityLog.Log(type switch
            {
                UnityEngine.LogType.Warning => LogLevel.Warning,
                UnityEngine.LogType.Log => LogLevel.Info,
                _ => LogLevel.Error,
            }, condition);
        }

        public static void Start(params Assembly[] assemblies)
        {
            if (started)
            {
                return;
            }
            started = true;
            var log = Logger.CreateLogSource("BepInEx");
            // When several plugin types share a GUID, the first one found is kept and the others
            // are dropped without a word. BepInEx keeps the one with the highest version and logs
            // a warning for each one it skips.
            var plugins = assemblies.Distinct().SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin)))
                .GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID)
                .ToDictionary(g => g.Key, g => g.First());
            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);

            // Depth-first, so dependencies load first; null marks a plugin being visited or one that failed.
            var loaded = new Dictionary<string, bool?>();
            bool Load(string guid)
            {
                if (loaded.TryGetValue(guid, out var done))
                {
                    return done == true;
                }
                loaded[guid] = null;
                var type = plugins[guid];
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .FirstOrDefault(d => !plugins.ContainsKey(d.DependencyGUID) || !Load(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogError($"Could not load [{metadata.Name}]: missing dependency {missing.DependencyGUID}");
                    return false;
                }
                PluginInfos[guid] = new PluginInfo();
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                try
                {
                    manager.AddComponent(type);
                }
                catch (Exception error)
                {
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{metadata.Name}]: {error.InnerException ?? error}");
                    return false;
                }
                loaded[guid] = true;
                return true;
            }
            foreach (var guid in plugins.Keys)
            {
                Load(guid);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only Error, Warning and Info exist in this stub. BepInEx also defines None, Fatal, Message,
    /// Debug and All.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16,
    }

    public class LogEventArgs(object data, LogLevel level, ILogSource source) : EventArgs
    {
        public object Data { get; } = data;
        public LogLevel Level { get; } = level;
        public ILogSource Source { get; } = source;

        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
        }
    }

    public class DiskLogListener(string path) : ILogListener
    {
        private readonly StreamWriter writer =
            new(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };

        public void LogEvent(object sender, LogEventArgs eventArgs) => writer.WriteLine(eventArgs.ToString());

        public void Dispose() => writer.Dispose();
    }

    public class ManualLogSource(string sourceName) : ILogSource
    {
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            foreach (var listener in Logger.Listeners.ToArray())
            {
                listener.LogEvent(this, args);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ManualLogSource CreateLogSource(string name) => new(name);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are not checked in this stub. BepInEx throws an ArgumentException when
    /// either one holds characters that would break the .cfg layout, such as '=', '[', ']' or a
    /// line break.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks that the minimum is not above the maximum. BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            // The tags are dropped, so a ConfigurationManagerAttributes passed here is lost.
            // BepInEx keeps the tags in a Tags property of the description.
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    internal static class ValueConverter
    {
        public static string Serialize(object value) => value switch
        {
            bool flag => flag ? "true" : "false",
            IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (type.IsEnum)
            {
                return Enum.TryParse(type, text, true, out value);
            }
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception error) when (error is FormatException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueConverter.Serialize(BoxedValue);

        public void SetSerializedValue(string value)
        {
            // Text that does not parse is ignored without a word, and the current value stays.
            // BepInEx also keeps the value but logs a warning naming the setting and the text.
            if (ValueConverter.TryParse(value, SettingType, out var parsed))
            {
                BoxedValue = parsed;
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            this.value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (!EqualityComparer<T>.Default.Equals(this.value, clamped))
                {
                    this.value = clamped;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T raw) =>
            Description.AcceptableValues is { } acceptable && raw != null ? (T)acceptable.Clamp(raw) : raw;
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public IEnumerable<ConfigDefinition> Keys => entries.Keys.ToArray();
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted here, and a type that Convert.ChangeType cannot handle just falls
            // back to its default. BepInEx throws an ArgumentException from Bind for a type it has
            // no converter for.
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            // A value read earlier from the file replaces the default, clamped like any other.
            var value = orphans.Remove(definition, out var text) && ValueConverter.TryParse(text, typeof(T), out var parsed)
                ? (T)parsed
                : defaultValue;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, value, configDescription);
            entries.Add(definition, entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            var section = "";
            var read = new List<(ConfigEntryBase, string)>();
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                var split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && split > 0)
                {
                    var definition = new ConfigDefinition(section, line[..split].Trim());
                    var value = line[(split + 1)..].Trim();
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        read.Add((entry, value));
                    }
                    else
                    {
                        orphans[definition] = value;
                    }
                }
            }
            // Settings change once the whole file is read, so a save from their events loses nothing.
            foreach (var (entry, value) in read)
            {
                entry.SetSerializedValue(value);
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath, false);
            foreach (var section in entries.Keys.Concat(orphans.Keys).Select(d => d.Section).Distinct().Order(StringComparer.Ordinal))
            {
                writer.WriteLine($"[{section}]");
                writer.WriteLine();
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0)
                    {
                        writer.WriteLine("## " + entry.Description.Description.ReplaceLineEndings(writer.NewLine + "## "));
                    }
                    writer.WriteLine($"# Setting type: {entry.SettingType.Name}");
                    writer.WriteLine($"# Default value: {ValueConverter.Serialize(entry.DefaultValue)}");
                    if (entry.Description.AcceptableValues != null)
                    {
                        writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    writer.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    writer.WriteLine();
                }
                foreach (var (definition, value) in orphans.Where(o => o.Key.Section == section))
                {
                    writer.WriteLine($"{definition.Key} = {value}");
                    writer.WriteLine();
                }
            }
        }
    }
}
