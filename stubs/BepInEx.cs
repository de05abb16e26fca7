/*
 * Stand-in for BepInEx, the mod loader, which is not rebuilt here: the plugin attributes, the base
 * class that gives a plugin its log and its config file, and that config file itself.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub, while BepInEx keeps it on the attribute as a
        /// System.Version.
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
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are ignored here, so nothing checks that the dependency is loaded.
        /// BepInEx, by contrast, skips a plugin whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        /// <summary>
        /// This writes straight to the console, whereas BepInEx hands log events to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info:" + sourceName + "] " + data);

        public void LogDebug(object data) => Console.WriteLine("[Debug:" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Description { get; set; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override object BoxedValue => Value;
    }

    /// <summary>
    /// A file of [section] headers and "key = value" lines: what is in it when a setting is bound
    /// is taken, and every bind writes it again with all the bound settings.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("["))
                {
                    section = text.Trim('[', ']');
                }
                else if (!text.StartsWith("#") && equals > 0)
                {
                    read[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase bound))
            {
                return (ConfigEntry<T>)bound;
            }
            T value = read.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T> { Description = description, Value = value };
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(pair => pair.Key.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var pair in section)
                {
                    object value = pair.Value.BoxedValue;
                    lines.Add("## " + pair.Value.Description);
                    lines.Add(pair.Key.Key + " = " + (value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)));
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
