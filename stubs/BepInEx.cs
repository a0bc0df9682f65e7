// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, the log and the
// settings file, with only the members the plug-in calls. The file's layout is this stand-in's own.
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
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The loader keeps each plug-in's settings under the game's folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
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

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        private void Write(string level, object data)
        {
            // Real BepInEx sends log messages through its log listeners to its console and log
            // file; this stub writes them straight to standard output.
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable<T>
    {
        private readonly T min;
        private readonly T max;

        /// <summary>
        /// Real BepInEx throws an ArgumentException when the minimum is not below the maximum; this
        /// stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T min, T max)
        {
            this.min = min;
            this.max = max;
        }

        public override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(min) < 0 ? min : given.CompareTo(max) > 0 ? max : given;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "from {0} to {1}", min, max);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;

        // The value as the file holds it.
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, ConfigDescription description, T value)
        {
            Section = section;
            Key = key;
            Description = description;
            this.value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value))
                {
                    return;
                }

                this.value = clamped;
                // The real ConfigFile saves to disk whenever a bound value changes, because its
                // SaveOnConfigSet is on by default. This stub writes only from Bind, so a value
                // set here reaches the file at the next Bind.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text
        {
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        private T Clamp(T given)
        {
            return Description.AcceptableValues == null ? given : (T)Description.AcceptableValues.Clamp(given);
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path))
            {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(this.path).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntryBase known = entries.Find(entry => entry.Section == section && entry.Key == key);
            if (known != null)
            {
                return (ConfigEntry<T>)known;
            }

            T value = defaultValue;
            if (saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = typeof(T) == typeof(KeyboardShortcut)
                        ? (T)(object)KeyboardShortcut.Parse(text)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception error) when (error is FormatException || error is ArgumentException)
                {
                    // A value the player mistyped gives way to the default.
                }
            }

            ConfigEntry<T> bound = new ConfigEntry<T>(section, key, description, value);
            entries.Add(bound);
            Save();
            return bound;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("\n# ").Append(entry.Description.Description).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append("# Range: ").Append(entry.Description.AcceptableValues).Append('\n');
                    }

                    text.Append(entry.Key).Append(" = ").Append(entry.Text).Append('\n');
                }

                text.Append('\n');
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode mainKey;
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            this.mainKey = mainKey;
            this.modifiers = modifiers;
        }

        public bool IsDown()
        {
            return Input.GetKeyDown(mainKey) && modifiers.All(Input.GetKey);
        }

        // Modifiers first, as a player says it: "LeftControl + LeftShift + P".
        public override string ToString()
        {
            // Real BepInEx writes and reads the main key first, as "P + LeftControl + LeftShift".
            // This stub puts it last in both ToString and Parse, so a shortcut written by one is
            // read differently by the other.
            return string.Join(" + ", modifiers.Append(mainKey));
        }

        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim())).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}
