// Stand-in for the mod loader (BepInEx): plugin attributes, the plugin base class, the config file,
// the log and the chainloader that loads plugins onto one manager object.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            // Version is dropped in this stub; BepInEx's BepInPlugin parses it and keeps it as the
            // plugin's version.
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
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            // Flags is ignored here, so a soft dependency is ordered like a hard one; BepInEx
            // keeps the flags and skips a plugin whose hard dependency is missing.
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The loader keeps its config folder beside the game, here the working folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    /// <summary>
    /// Empty in this stub; BepInEx's PluginInfo carries the plugin's metadata, instance and
    /// location, so here PluginInfos only tells which GUIDs were loaded.
    /// </summary>
    public sealed class PluginInfo
    {
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the given plugin classes, each after the ones it depends on, as components of one manager object, which it returns.</summary>
        public static GameObject Load(params Type[] pluginTypes)
        {
            PluginInfos.Clear();
            GameObject manager = new GameObject("BepInEx_Manager");
            List<Type> waiting = pluginTypes.ToList();
            while (waiting.Count > 0)
            {
                // The first plugin whose dependencies among the waiting ones are all loaded goes
                // next; with a cycle, the first one waiting.
                Type next = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => !waiting.Any(w => w.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID))) ?? waiting[0];
                waiting.Remove(next);
                PluginInfos[next.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo();
                manager.AddComponent(next);
            }
            return manager;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Goes straight to the console in this stub; BepInEx hands each message to its registered
        /// log listeners instead.
        /// </summary>
        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        /// <summary>The values read from the file, by section and key.</summary>
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        private readonly string _path;

        public ConfigFile(string path)
        {
            _path = path;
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
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry holds the file's value where it has a valid one, else the default, clamped to its range; the file is then written with every bound entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call adds a new entry, so binding the same section and key twice writes that
            // key twice; BepInEx returns the entry already bound for that key.
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value leaves the default in place.
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder file = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                file.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    file.AppendLine("# " + e.Description.Description);
                    if (e.Description.AcceptableValues != null)
                    {
                        file.AppendLine("# " + e.Description.AcceptableValues);
                    }
                    file.AppendLine($"{e.Key} = {e.Text}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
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

        /// <summary>The value as the file holds it.</summary>
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>Setting it clamps the value to the entry's range.</summary>
        public T Value
        {
            get => _value;
            // Setting Value here only clamps and stores it, with no save and no change event;
            // BepInEx raises SettingChanged and, by default, saves the file again.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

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

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToString() => FormattableString.Invariant($"Acceptable value range: From {MinValue} to {MaxValue}");
    }
}
