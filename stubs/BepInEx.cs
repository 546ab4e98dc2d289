// Stand-in for the mod loader (BepInEx): loading plugins, their config file and their log.
// It is not the loader: the host calls PluginLoader.LoadPlugins itself.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;
        public readonly string Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Where config files go: BepInEx/config under the working directory unless the host
        /// names another folder before it loads the plugins.
        /// </summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    /// <summary>
    /// Config and Logger are ready before Awake: Config is the file GUID.cfg in Paths.ConfigPath,
    /// and Logger carries the plugin's name.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class PluginLoader
    {
        /// <summary>
        /// Stand-in only, called by the host at start: every BaseUnityPlugin type carrying
        /// [BepInPlugin] is added to a new GameObject, so its constructor and then Awake run.
        /// </summary>
        public static void LoadPlugins(Assembly assembly)
        {
            Type[] types = assembly.GetTypes();

            for (int i = 0; i < types.Length; i++)
            {
                BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(types[i], typeof(BepInPlugin));

                if (info == null || types[i].IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(types[i]))
                {
                    continue;
                }

                GameObject holder = new GameObject(info.Name);
                holder.AddComponent(types[i]);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Messages go straight to the console here, unlike BepInEx, where a log source hands them to
    /// registered listeners that filter and route them.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogDebug(object data)
        {
            Console.WriteLine("[Debug  :" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        private readonly T minValue;
        private readonly T maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        internal override string Describe()
        {
            return "# Acceptable value range: From " + ConfigFile.Format(minValue) + " to " + ConfigFile.Format(maxValue);
        }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        internal override string Describe()
        {
            List<string> values = new List<string>();

            for (int i = 0; i < acceptableValues.Length; i++)
            {
                values.Add(ConfigFile.Format(acceptableValues[i]));
            }

            return "# Acceptable values: " + string.Join(", ", values);
        }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Key;
        internal ConfigDescription Description;
        internal object DefaultValue;

        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx the setter also clamps it to the
        /// acceptable values, raises SettingChanged and saves the file.
        /// </summary>
        public T Value { get; set; }

        internal override object BoxedValue
        {
            get { return Value; }
        }
    }

    /// <summary>
    /// A value in the file wins over the default when it parses with the invariant culture.
    /// Values read from the file for keys not bound yet are kept, and written back with the rest
    /// after every Bind.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;

            if (!File.Exists(path))
            {
                return;
            }

            string section = string.Empty;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');

                if (line.StartsWith("#") || equals <= 0)
                {
                    continue;
                }

                fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            ConfigEntryBase existing;

            if (entries.TryGetValue(id, out existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>();
            entry.Key = key;
            entry.Description = configDescription;
            entry.DefaultValue = defaultValue;
            entry.Value = defaultValue;

            string stored;

            if (fileValues.TryGetValue(id, out stored))
            {
                try
                {
                    // Convert.ChangeType throws for enum types, so a stored enum falls back to the
                    // default in this stub, while BepInEx's converter reads it; loaded values are
                    // also not clamped to the acceptable range here.
                    entry.Value = typeof(T) == typeof(string)
                        ? (T)(object)stored
                        : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                    entry.Value = defaultValue;
                }
            }

            entries[id] = entry;
            Save();
            return entry;
        }

        internal static string Format(object value)
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sections and keys are written in ordinal order; bound entries carry their description,
        /// type, default and acceptable values as comments.
        /// </summary>
        private void Save()
        {
            List<string> ids = new List<string>(entries.Keys);

            foreach (string id in fileValues.Keys)
            {
                if (!entries.ContainsKey(id))
                {
                    ids.Add(id);
                }
            }

            ids.Sort(StringComparer.Ordinal);

            StringBuilder text = new StringBuilder();
            string currentSection = null;

            foreach (string id in ids)
            {
                string[] parts = id.Split('\n');

                if (parts[0] != currentSection)
                {
                    currentSection = parts[0];
                    text.Append("[" + currentSection + "]\n\n");
                }

                ConfigEntryBase entry;

                if (!entries.TryGetValue(id, out entry))
                {
                    text.Append(parts[1] + " = " + fileValues[id] + "\n\n");
                    continue;
                }

                if (entry.Description != null && !string.IsNullOrEmpty(entry.Description.Description))
                {
                    text.Append("## " + entry.Description.Description.Replace("\n", "\n## ") + "\n");
                }

                text.Append("# Setting type: " + entry.DefaultValue.GetType().Name + "\n");
                text.Append("# Default value: " + Format(entry.DefaultValue) + "\n");

                if (entry.Description != null && entry.Description.AcceptableValues != null)
                {
                    text.Append(entry.Description.AcceptableValues.Describe() + "\n");
                }

                text.Append(entry.Key + " = " + Format(entry.BoxedValue) + "\n\n");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }
}
