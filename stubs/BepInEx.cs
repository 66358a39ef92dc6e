// Stand-in for BepInEx, the mod loader that starts the plug-in inside the game, which can't be had
// here: only the members SwampCapes calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // BepInEx keeps each plug-in's settings in BepInEx/config/<GUID>.cfg under the game's folder.
        protected BaseUnityPlugin() => Config = new($"BepInEx/config/{GetType().GetCustomAttribute<BepInPlugin>().GUID}.cfg");

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (equals > 0 && !line.StartsWith('#')) values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>
        /// Bind here only reads existing values, ignores the description and never writes the file,
        /// unlike BepInEx, which adds missing entries with their defaults and saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new(values.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
    }

    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; } = value;
    }
}
