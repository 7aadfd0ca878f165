// Stand-in for BepInEx, the plug-in loader, not its code: a plug-in's config lives in BepInEx/config/<GUID>.cfg below
// the working folder, and its log lines are printed.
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
        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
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
        // Loads the plug-in class of a DLL, found by its BepInPlugin attribute, as a component: its Awake runs.
        public static BaseUnityPlugin LoadPlugin(string path)
        {
            Type type = Assembly.LoadFrom(path).GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin), false));
            return (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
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

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogDebug(object data) => Console.WriteLine($"[Debug  :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        // Reads "[Section]" and "Key = Value" lines; lines starting with # are comments.
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Dictionary<string, string> section = null;
            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath).Select(l => l.Trim()) : new string[0])
            {
                if (line.StartsWith("["))
                {
                    section = Section(line.Trim('[', ']'));
                }
                else if (section != null && !line.StartsWith("#") && line.Contains("="))
                {
                    section[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        private Dictionary<string, string> Section(string name) => sections.TryGetValue(name, out var section) ? section : sections[name] = new Dictionary<string, string>();

        // A value already in the file wins over the default; a new entry writes the file with every entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var values = Section(section);
            if (!values.ContainsKey(key))
            {
                values[key] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllLines(ConfigFilePath, sections.SelectMany(s => s.Value.Select(v => $"{v.Key} = {v.Value}").Prepend($"[{s.Key}]").Append("")));
            }
            return new ConfigEntry<T>(values, key);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly Dictionary<string, string> values;
        private readonly string key;

        internal ConfigEntry(Dictionary<string, string> values, string key)
        {
            this.values = values;
            this.key = key;
        }

        /// <summary>
        /// Value here only reads, parsing the stored text anew on each read; in BepInEx the entry
        /// also has a setter.
        /// </summary>
        public T Value => (T)Convert.ChangeType(values[key], typeof(T), CultureInfo.InvariantCulture);
    }
}
