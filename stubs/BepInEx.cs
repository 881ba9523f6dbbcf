// Stand-in for BepInEx, the mod loader that runs inside the game: the plug-in's base class with
// its logger and config file, the plug-in attributes, and the loader's list of loaded plug-ins,
// which the host fills.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// BepInEx's attribute also keeps Version, parsed into a Version property; this stub drops
        /// that argument.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        // The host here loads no other plug-in, so the dependency is only declared.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public class PluginInfo
    {
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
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
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        // Raw values by section and key, as the file holds them.
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();

        /// <summary>Reads the file when it is there: [Section] lines, Key = Value lines, # comments.</summary>
        public ConfigFile(string configPath)
        {
            // BepInEx creates the file and saves each bound default into it, but this stub only
            // reads a file that is already there and never writes one.
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            where T : IComparable
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
            where T : IComparable
        {
            var entry = new ConfigEntry<T>(section, key, configDescription.AcceptableValues as AcceptableValueRange<T>);
            // Each call here builds a fresh entry, while BepInEx hands back the entry already
            // bound to the same section and key.
            entry.Value = defaultValue;
            if (values.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default.
                }
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T> where T : IComparable
    {
        private readonly AcceptableValueRange<T> range;
        private T value;

        internal ConfigEntry(string section, string key, AcceptableValueRange<T> range)
        {
            Section = section;
            Key = key;
            this.range = range;
        }

        public string Section { get; }
        public string Key { get; }

        /// <summary>Held to the entry's range, when it has one.</summary>
        public T Value
        {
            get => value;
            // BepInEx clamps here as well, but it also raises SettingChanged when the value
            // changes, and this stub has no such event.
            set => this.value = range == null ? value : range.Clamp(value);
        }
    }

    public sealed class ConfigDescription
    {
        // The description is shown only by BepInEx's own config editor, which is not here.
        public ConfigDescription(string description, object acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public object AcceptableValues { get; }
    }

    public sealed class AcceptableValueRange<T> where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal T Clamp(T value)
        {
            if (value.CompareTo(min) < 0)
            {
                return min;
            }
            return value.CompareTo(max) > 0 ? max : value;
        }
    }
}
