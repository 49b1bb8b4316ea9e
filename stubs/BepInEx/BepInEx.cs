// Stand-in for BepInEx 5 (BepInEx.dll), the plugin loader, which no package registry serves: a plain
// replacement holding only what the plugin calls, and a loader start that does BepInEx's part for
// it: the paths, Unity's log handed to the log listeners, the plugins loaded from BepInEx/plugins,
// and each plugin's log source and .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        internal static string root;
        public static string GameRootPath { get { return root; } }
        public static string BepInExRootPath { get { return Path.Combine(root, "BepInEx"); } }
        public static string PluginPath { get { return Path.Combine(BepInExRootPath, "plugins"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        public readonly Version Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        public readonly ConfigFile Config;

        // Each plugin gets a log source named after it and its own BepInEx/config/<GUID>.cfg.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        // The host calls this where BepInEx's entry point would run, once, before the first scene.
        public static void Start(string gameRoot)
        {
            Paths.root = Path.GetFullPath(gameRoot);
            ManualLogSource unity = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived += (msg, stack, type) => unity.Log(
                type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Info : LogLevel.Error, msg);
            var manager = new GameObject("BepInEx_Manager");
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                foreach (Type t in Assembly.LoadFrom(dll).GetTypes())
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    // Unlike BepInEx, which skips a second plugin with a GUID it has already
                    // loaded, this stub overwrites the PluginInfos entry and still adds a second
                    // component.
                    PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = dll };
                    manager.AddComponent(t);
                }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public readonly object Data;
        public readonly LogLevel Level;
        public readonly ManualLogSource Source;
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
    }

    public static class Logger
    {
        public static readonly List<ILogListener> Listeners = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }
    }

    // Every event goes to every listener.
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            foreach (ILogListener l in Logger.Listeners.ToArray()) l.LogEvent(this, e);
        }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public readonly string Section, Key;
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition;
        public string Description;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        internal T value;
        public event EventHandler SettingChanged;
        internal override object BoxedValue { get { return value; } }

        // A new value is saved to the file, then announced; setting the same value does neither.
        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }
    }

    // The file is BepInEx's: "[Section]" lines, "## description" comments and "Key = value" lines.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // The value set in the file wins over the default; the file is then written with the entry in it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { file = this, Definition = new ConfigDefinition(section, key), Description = description, value = defaultValue };
            string text;
            // Text that does not convert to the bound type throws here, while BepInEx logs a
            // warning and keeps the default.
            if (read.TryGetValue(section + "\n" + key, out text)) e.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Unlike BepInEx, where binding an existing section and key returns the entry already
            // made, this stub adds another entry each time, so that key is written twice.
            entries.Add(e);
            Save();
            return e;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            var done = new List<string>();
            foreach (ConfigEntryBase s in entries)
            {
                if (done.Contains(s.Definition.Section)) continue;
                done.Add(s.Definition.Section);
                sb.Append('[').Append(s.Definition.Section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries)
                    if (e.Definition.Section == s.Definition.Section)
                        sb.Append("## ").Append(e.Description).Append('\n').Append(e.Definition.Key).Append(" = ")
                          .Append(Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
