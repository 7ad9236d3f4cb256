// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Configuration), which
// needs the game to run. Written from the plugin's calls: the plugin attributes, a start that loads
// plugin types, and a config file of [Section] / ## description / Key = Value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is ignored in this stub; BepInEx parses and keeps it.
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

        // Only a hard dependency changes loading, so the loader here has nothing to read.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            // The path is relative to the working directory, not to the game folder whose config
            // directory BepInEx uses.
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", guid + ".cfg")));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads the plugin types in the order given, each on a GameObject of its own.</summary>
        public static void Start(params Type[] pluginTypes)
        {
            // BepInEx's Chainloader.Start takes no types: it finds plugins in assemblies on disk
            // and orders them by dependency; here the caller's types and order are used as given.
            foreach (Type type in pluginTypes)
            {
                var info = new PluginInfo();
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Takes the value read from the file when there is one; setting it writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A second Bind of the same section and key adds another entry here, where BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, configDescription);
            entries.Add(entry);
            entry.Value = saved.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return entry;
        }

        /// <summary>
        /// Writes only section headers, descriptions and values, whereas BepInEx also writes a file
        /// header and each setting's type and default.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            foreach (string section in entries.Select(entry => entry.Section).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in entries.Where(entry => entry.Section == section))
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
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
        internal abstract object Clamp(object value);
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

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
        }

        /// <summary>Kept within the acceptable values; every change is written to the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file.Save();
            }
        }

        // Lower case, so booleans read "true" and "false" in the file.
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture).ToLowerInvariant();
    }
}
