// Stand-in for BepInEx 5, the game's plug-in loader: BaseUnityPlugin (Logger, Config), BepInPlugin, ConfigFile and
// ConfigEntry (a .cfg file under BepInEx/config), ManualLogSource (log lines on the console).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // This path is relative to the working directory here, whereas BepInEx roots it at its
            // own config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only changes memory here, while in BepInEx a set also saves the config
        /// file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string path) => this.path = path;

        /// Lit la valeur ecrite dans le fichier ; si la cle manque, l'y ecrit avec sa valeur par defaut.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue(section + "." + key, out var known)) return (ConfigEntry<T>)known;
            string current = null, found = null;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : new string[0])
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.Contains('=') && line.Split('=')[0].Trim() == key)
                    found = line.Substring(line.IndexOf('=') + 1).Trim();
            if (found == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each missing key is appended under its own header, so a section may appear more
                // than once, whereas BepInEx rewrites the whole file grouped by section.
                File.AppendAllText(path, $"[{section}]\n\n## {description}\n{key} = {defaultValue}\n\n");
            }
            var entry = new ConfigEntry<T> { Value = found == null ? defaultValue : (T)Convert.ChangeType(found, typeof(T)) };
            entries[section + "." + key] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning :{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error :{source}] {data}");
    }
}
