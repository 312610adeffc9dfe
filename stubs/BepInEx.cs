// Stand-in for BepInEx, the mod loader: the plug-in attribute and base class, its config file and its log.
// A plug-in's config is BepInEx/config/<GUID>.cfg under the directory the game runs in.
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogFatal(object data) => Log("Fatal", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<(string Section, string Key, string Description, ConfigEntryBase Entry)> entries = [];

        private Dictionary<(string, string), string> saved;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            saved = ReadSaved();
        }

        // The value saved in the file where there is one, else the default; the file then holds every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new(defaultValue);
            if (saved.TryGetValue((section, key), out string text))
                entry.SetText(text);
            entries.Add((section, key, description, entry));
            Save();
            return entry;
        }

        // Reads the file again after it was edited (the host's part).
        public void Reload()
        {
            saved = ReadSaved();
            foreach (var (section, key, _, entry) in entries)
                if (saved.TryGetValue((section, key), out string text))
                    entry.SetText(text);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using StreamWriter writer = new(ConfigFilePath);
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var (_, key, description, entry) in group)
                    writer.WriteLine($"\n## {description}\n{key} = {entry.GetText()}");
                writer.WriteLine();
            }
        }

        private Dictionary<(string, string), string> ReadSaved()
        {
            Dictionary<(string, string), string> saved = [];
            if (!File.Exists(ConfigFilePath))
                return saved;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int eq)
                    saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return saved;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract string GetText();
        internal abstract void SetText(string text);
    }

    public class ConfigEntry<T>(T defaultValue) : ConfigEntryBase
    {
        public T Value { get; private set; } = defaultValue;

        internal override string GetText() =>
            Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);

        internal override void SetText(string text) =>
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }
}
