// Stand-in for BepInEx 5 (the mod loader): plugin attributes, BaseUnityPlugin with Logger and Config,
// the config file, log sources and the chainloader that loads BepInEx/plugins.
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        /// <summary>
        /// BepInEx parses this into a System.Version; here it stays the raw string.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped, so the chainloader loads the plugin in any process, whereas
        /// BepInEx skips plugins whose BepInProcess names do not match the running game.
        /// </summary>
        public BepInProcess(string ProcessName)
        {
        }
    }

    public static class Paths
    {
        public static string GameRootPath => AppContext.BaseDirectory;

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");

        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    /// <summary>Logger and Config are ready before Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property: setting Value is not written back to the file and raises no
        /// SettingChanged event, unlike BepInEx, which saves on set by default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>"[Section]" headers and "Key = value" lines; "#" lines are comments.</summary>
    public class ConfigFile
    {
        private sealed class Entry
        {
            public string Section, Key, Value, Description, Default;
        }

        private readonly string path;
        private readonly List<Entry> entries = new List<Entry>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    entries.Add(new Entry { Section = section, Key = line.Substring(0, eq).Trim(), Value = line.Substring(eq + 1).Trim() });
                }
            }
        }

        /// <summary>Reads the value from the file, or writes the default there with its description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Entry entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry == null)
            {
                entry = new Entry { Section = section, Key = key, Value = Format(defaultValue) };
                entries.Add(entry);
            }
            entry.Description = description;
            entry.Default = Format(defaultValue);
            T value = defaultValue;
            try
            {
                value = (T)Convert.ChangeType(entry.Value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                entry.Value = entry.Default;
            }
            Save();
            // Each Bind returns a fresh ConfigEntry, so two binds of one key do not share a value,
            // unlike BepInEx, which hands back the same entry.
            return new ConfigEntry<T> { Value = value };
        }

        private static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is written without the plugin header lines and the "# Setting type" line
            // that BepInEx writes for each setting.
            var text = new List<string>();
            foreach (IGrouping<string, Entry> section in entries.GroupBy(e => e.Section))
            {
                text.Add("[" + section.Key + "]");
                text.Add("");
                foreach (Entry e in section)
                {
                    if (e.Description != null)
                    {
                        text.Add("## " + e.Description);
                        text.Add("# Default value: " + e.Default);
                    }
                    text.Add(e.Key + " = " + e.Value);
                    text.Add("");
                }
            }
            File.WriteAllLines(path, text);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            // Only standard output receives the line; BepInEx also passes it to its other log
            // listeners, such as LogOutput.log.
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName.PadLeft(10) + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads every DLL in BepInEx/plugins and adds each [BepInPlugin] class to one manager object.</summary>
        public static void Start()
        {
            var log = new ManualLogSource("BepInEx");
            Directory.CreateDirectory(Paths.PluginPath);
            // Plugins load in path order, with no dependency sorting and no skipping of duplicate
            // GUIDs as the BepInEx chainloader does.
            string[] files = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string file = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == new AssemblyName(args.Name).Name);
                return file == null ? null : Assembly.LoadFrom(file);
            };
            var manager = new GameObject("BepInEx_Manager");
            foreach (string file in files)
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null)
                    {
                        continue;
                    }
                    log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
                    try
                    {
                        manager.AddComponent(type);
                    }
                    catch (Exception ex)
                    {
                        log.LogError("Error loading [" + info.Name + "]: " + ex);
                    }
                }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}
