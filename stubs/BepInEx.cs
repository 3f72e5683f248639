// Stand-in for the BepInEx 5 loader: the plugin attribute, the plugin's base class, its logger and
// its settings file (<Paths.ConfigPath>/<guid>.cfg, read but not written). The host sets Paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        /// The version is dropped in this stub, unlike BepInEx, which keeps it on the attribute as
        /// a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        internal string GUID { get; }
        internal string Name { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(plugin.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
            Info = new PluginInfo { Location = Path.Combine(Paths.PluginPath, Path.GetFileName(GetType().Assembly.Location)) };
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
        protected PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        /// <summary>
        /// Lines go straight to the console here, rather than through BepInEx's log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // "key = value" lines by "section.key"
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string file)
        {
            if (!File.Exists(file)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Split('#')[0].Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0) values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Bind only reads here: the file is never written and the description is ignored, unlike
        /// BepInEx, which saves new entries with their defaults and descriptions to the .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues);
            entry.Value = values.TryGetValue(section + "." + key, out string text) ? Parse<T>(text) : defaultValue;
            return entry;
        }

        private static T Parse<T>(string text) =>
            typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase range;
        private T value;

        internal ConfigEntry(AcceptableValueBase range) { this.range = range; }

        public T Value
        {
            get => value;
            set => this.value = range == null ? value : (T)range.Clamp(value);
        }
    }
}
