// Stand-in for the mod loader (BepInEx): the plug-in attribute and base class, its settings file,
// its log, and the loader's start, which adds each plug-in type to a GameObject.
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
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped in this stub; BepInEx's attribute parses it and keeps it
        /// as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Adds every [BepInPlugin] type found in the folder's assemblies to one kept GameObject.
        public static List<BaseUnityPlugin> LoadPlugins(string folder)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var plugins = new List<BaseUnityPlugin>();
            // Plug-ins are added in file-name order with no dependency checks, unlike the BepInEx
            // chainloader, which orders plug-ins by their declared dependencies.
            foreach (var path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(path).GetTypes(); }
                catch (Exception) { continue; }
                foreach (var type in types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Write("Info   ", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error  ", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level + ": " + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx the setter raises SettingChanged and, with
        /// SaveOnConfigSet on, writes the file.
        /// </summary>
        public T Value { get; set; }
        internal override string Serialized
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // The file's value when it has one that parses, else the default; then the file is
        // written anew with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here; BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            string text;
            if (fileValues.TryGetValue((section, key), out text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var entry in group)
                {
                    lines.AddRange(entry.Description.Split('\n').Select(d => "## " + d));
                    lines.Add(entry.Key + " = " + entry.Serialized);
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
