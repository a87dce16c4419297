// Stand-in for the BepInEx mod loader (BepInEx, .Configuration, .Logging, .Bootstrap): plugin
// metadata, a .cfg-backed configuration file, log sources and the loaded-plugin list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public sealed class PluginInfo {
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths {
        /// <summary>The folder that holds every plugin's .cfg file.</summary>
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        /// <summary>Finds the plugin's metadata and loader entry and opens its configuration file.</summary>
        protected BaseUnityPlugin() {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to Debug.sink, whereas the real ManualLogSource raises its LogEvent for
        /// BepInEx's registered listeners.
        /// </summary>
        void Log(string level, object data) => UnityEngine.Debug.sink("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration {
    public abstract class AcceptableValueBase {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase {
        internal string section, key, description;
        internal AcceptableValueBase range;
        internal object defaultValue;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        /// <summary>
        /// Setting a value clamps it and saves, but raises no SettingChanged event, unlike the real
        /// ConfigEntry.
        /// </summary>
        public T Value { get => value; set { this.value = range == null ? value : (T)range.Clamp(value); file.Save(); } }
        internal override object Boxed => value;
    }

    /// <summary>Reads [Section] / Key = Value lines when the file exists; every Bind writes the whole file back.</summary>
    public class ConfigFile {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string configPath, BepInPlugin ownerMetadata) {
            path = configPath; owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("=")) { int at = line.IndexOf('='); stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim(); }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) {
            var existing = entries.FirstOrDefault(e => e.section == section && e.key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out var text)) { try { value = Read<T>(text); } catch (FormatException) { } catch (OverflowException) { } catch (ArgumentException) { } }
            var range = configDescription.AcceptableValues;
            var entry = new ConfigEntry<T>(this, range == null ? value : (T)range.Clamp(value)) {
                section = section, key = key, description = configDescription.Description, range = range, defaultValue = defaultValue };
            entries.Add(entry); Save();
            return entry;
        }
        static T Read<T>(string text) => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal void Save() {
            var text = new StringBuilder();
            text.AppendLine("## Settings file of " + owner.Name + " " + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (var section in entries.GroupBy(e => e.section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (var entry in section) {
                    text.AppendLine().AppendLine("## " + entry.description).AppendLine("# Default value: " + Write(entry.defaultValue));
                    if (entry.range != null) text.AppendLine("# Acceptable value range: " + entry.range.Describe());
                    text.AppendLine(entry.key + " = " + Write(entry.Boxed));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }
}
