// Stand-in for the BepInEx plug-in loader: its attributes, and the plug-in's logger and config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        /// <summary>
        /// Version is dropped in this stub, while BepInEx parses it and keeps it as the plug-in's
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency
        }

        /// <summary>
        /// Both arguments are ignored here, while the BepInEx loader does not load a plug-in whose
        /// hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        protected readonly ConfigFile Config;

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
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
        /// This writes straight to the console, while BepInEx sends log events to its listeners,
        /// such as its console and log file.
        /// </summary>
        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    // Read and written in the invariant culture.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly IniData data;

        public ConfigFile(string path)
        {
            this.path = path;
            data = File.Exists(path) ? new FileIniDataParser().ReadFile(path) : new IniData();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string text = data[section][key];
            ConfigEntry<T> entry = new ConfigEntry<T>();
            entry.save = value =>
            {
                T accepted = configDescription.AcceptableValues is AcceptableValueRange<T> range ? range.Clamp(value) : value;
                data[section][key] = Convert.ToString(accepted, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                new FileIniDataParser().WriteFile(path, data);
                return accepted;
            };
            // Setting the value writes the file, so that a new user finds every key there.
            entry.Value = text == null ? defaultValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal Func<T, T> save;
        private T value;

        public T Value
        {
            get { return value; }
            set { this.value = save(value); }
        }
    }

    public sealed class ConfigDescription
    {
        internal readonly object AcceptableValues;

        /// <summary>
        /// The description is dropped here, while BepInEx writes it as a comment above the key in
        /// the file.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public sealed class AcceptableValueRange<T>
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
            Comparer<T> order = Comparer<T>.Default;
            return order.Compare(min, value) > 0 ? min : order.Compare(max, value) < 0 ? max : value;
        }
    }
}
