/*
 * Stand-in for the BepInEx plugin loader (assembly BepInEx): only the members that the plugin, the
 * other stand-ins and the host call. A plugin's Config, Logger and Info come from its own
 * [BepInPlugin]; the host registers each PluginInfo in Chainloader.PluginInfos, as the loader
 * does, and may point Paths.ConfigPath at another folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The dependency GUID and flags are ignored in this stub, unlike BepInEx, which keeps them
        /// on the attribute for the loader to check.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property in this stub: setting it raises no SettingChanged and writes nothing,
        /// whereas in BepInEx setting a bound entry's value also saves the file by default.
        /// </summary>
        public T Value { get; set; }

        internal override string Text
        {
            get { return Value is bool ? Value.ToString().ToLowerInvariant() : Convert.ToString(Value, CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// An ini-style file of [Section] lines, "## description" comments and "Key = value" lines.
    /// Its values are read when it is opened; Save writes every bound entry.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> bound = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The entry holds the value the file has for this section and key, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Unlike BepInEx, which saves the file on each Bind by default and warns and keeps the
            // default when a stored value does not parse, this stub writes only on Save and throws
            // from Convert.ChangeType on text such as "yes" for a bool.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            string text;
            if (stored.TryGetValue(section + "\n" + key, out text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            bound.Add(entry);
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in bound.GroupBy(e => e.Section))
            {
                text.Append("[" + section.Key + "]\n");
                foreach (var e in section) text.Append("\n## " + e.Description + "\n" + e.Key + " = " + e.Text + "\n");
                text.Append("\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName)
        {
            source = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data)
        {
            // This stub writes straight to Console.Out, where the tests capture it; BepInEx hands
            // each message to its log listeners with its own layout.
            Console.WriteLine("[" + level + ": " + source + "] " + data);
        }
    }
}
