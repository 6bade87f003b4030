// Stand-in for the BepInEx loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging):
// the plug-in attributes and base class, the config folder, settings bound from and saved to a
// .cfg file, a console logger and the loader's part. It is not BepInEx: it does only what src/ and
// example/ call.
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
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds the settings and the plug-ins' own files; the host sets it.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>
        /// A plug-in class without BepInPlugin fails here with a NullReferenceException, whereas
        /// BepInEx throws an exception that names the missing attribute.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    /// <summary>The loader's part: one kept object holds each plug-in, created once.</summary>
    public static class PluginLoader
    {
        private static readonly Dictionary<Type, BaseUnityPlugin> loaded = new Dictionary<Type, BaseUnityPlugin>();

        public static BaseUnityPlugin Load(Type type)
        {
            BaseUnityPlugin plugin;
            if (loaded.TryGetValue(type, out plugin) && plugin != null) return plugin;
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return loaded[type] = (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console, whereas in BepInEx a log source raises log events that
        /// the registered listeners write out.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info: " + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning: " + source + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error: " + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        /// <summary>Kept within the acceptable range; a change notifies the entry, then the file.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                file.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get { return value; } set { Value = (T)value; } }
    }

    /// <summary>Settings by section and key, read from and saved to a file of "[Section]" and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#")) stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            string text;
            if (stored.TryGetValue(section + "." + key, out text))
            {
                try { entry.Value = (T)Parse(typeof(T), text); }
                catch (FormatException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Sets an entry from text, as a player editing the settings does.</summary>
        public void Set(string section, string key, string text)
        {
            ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry == null) throw new KeyNotFoundException("No setting " + section + "." + key + ".");
            entry.BoxedValue = Parse(entry.BoxedValue.GetType(), text);
        }

        internal void OnSettingChanged(ConfigEntryBase entry) { SettingChanged?.Invoke(this, EventArgs.Empty); }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g =>
                new[] { "[" + g.Key + "]" }.Concat(g.Select(e => e.Key + " = " + Format(e.BoxedValue))).Concat(new[] { "" })));
        }

        private static string Format(object value)
        {
            if (value is Color c) return ((Color32)c).ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(Color))
            {
                uint rgba = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return new Color((rgba >> 24) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
