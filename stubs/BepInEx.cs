// Stand-in for the BepInEx plugin loader's library: the plugin attribute, the plugin base class,
// a console log source and a settings file whose INI handling is handed on to ini-parser-netstandard.
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored here, while BepInEx parses it and keeps it as the plugin's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }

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

        public void LogWarning(object data)
        {
            Console.WriteLine($"[Warning:{sourceName}] {data}");
        }

        public void LogError(object data)
        {
            Console.WriteLine($"[Error:{sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The description is dropped here, while BepInEx writes it into the file as a comment.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            FileIniDataParser parser = new FileIniDataParser();
            IniData data = File.Exists(path) ? parser.ReadFile(path) : new IniData();
            data.Sections.AddSection(section);
            string text = data[section][key];
            if (text == null)
            {
                text = defaultValue is bool ? defaultValue.ToString().ToLowerInvariant() : defaultValue.ToString();
                data[section][key] = text;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                parser.WriteFile(path, data);
            }
            return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T)));
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
