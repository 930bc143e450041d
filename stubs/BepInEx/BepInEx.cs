// Stand-in for the BepInEx loader's plugin surface (BepInEx, BepInEx.Configuration, BepInEx.Logging), not the
// loader: plugin attributes, the plugin's .cfg file and a console log. Also HarmonyX's Harmony.PatchAll(Type),
// which Lib.Harmony lacks.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped, unlike the BepInEx attribute, which keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; private set; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both constructors ignore their arguments, while in BepInEx they are kept and the loader
        /// orders plugins by them.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written, as the loader's log file keeps them.
        public static readonly List<string> s_written = new List<string>();
        private readonly string m_source;
        public ManualLogSource(string source) { m_source = source; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }

        private void Log(string level, object data)
        {
            string line = "[" + level + ": " + m_source + "] " + data;
            s_written.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        public ConfigFile(string path) { ConfigFilePath = path; }
        public string ConfigFilePath { get; private set; }
        public event EventHandler SettingChanged;
        public event EventHandler ConfigReloaded;

        // An entry bound before is handed back; a new one holds the file's value, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase had;
            if (m_entries.TryGetValue(section + "\n" + key, out had)) return (ConfigEntry<T>)had;
            string raw;
            // The .cfg file is only read here, never written, unlike BepInEx, whose Bind saves the
            // file with the new entry.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, Read().TryGetValue(section + "\n" + key, out raw) ? ConfigEntry<T>.Parse(raw) : defaultValue);
            m_entries[section + "\n" + key] = entry;
            return entry;
        }

        public void Reload()
        {
            Dictionary<string, string> file = Read();
            foreach (KeyValuePair<string, ConfigEntryBase> kv in m_entries)
            {
                string raw;
                if (file.TryGetValue(kv.Key, out raw)) kv.Value.SetSerializedValue(raw);
            }
            if (ConfigReloaded != null) ConfigReloaded(this, EventArgs.Empty);
        }

        internal void OnSettingChanged()
        {
            if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
        }

        // "[Section]" lines, then "Key = Value" lines; '#' starts a comment line.
        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract void SetSerializedValue(string raw);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;
        internal ConfigEntry(ConfigFile file, T value) { m_file = file; m_value = value; }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                // Only the file's SettingChanged fires, with empty args, while in BepInEx the
                // entry's own SettingChanged fires too and the args carry the changed entry.
                m_file.OnSettingChanged();
            }
        }

        internal static T Parse(string raw) { return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
        internal override void SetSerializedValue(string raw) { Value = Parse(raw); }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's PatchAll(Type): the patches that one annotated class declares.
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}
