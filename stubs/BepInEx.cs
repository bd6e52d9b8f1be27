// Plain stand-in for BepInEx, the plug-in loader that hosts src/Plugin.cs in the game: only the
// members that the plugin, example/ and tests/ call. ConfigFile reads and writes the plugin's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "plugins"));
        public static string ConfigPath { get; set; } = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // A file of "[Section]" headers and "Key = Value" lines; lines starting with '#' are comments.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> written = new Dictionary<string, string>();
        readonly List<(string section, string text)> entries = new List<(string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && !line.StartsWith("#")) written[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        // The value the user wrote in the file, else the default; every bound entry is then written back.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var value = written.TryGetValue(section + "." + key, out var text) ? Parse<T>(text) : defaultValue;
            entries.Add((section, (description == null ? "" : "## " + description + "\n") + key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).Select(s => $"[{s.Key}]\n\n" + string.Join("\n\n", s.Select(e => e.text)) + "\n"));
            return new ConfigEntry<T> { Value = value };
        }

        static T Parse<T>(string text) => typeof(T) == typeof(KeyboardShortcut)
            ? (T)(object)KeyboardShortcut.Parse(text)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    // Written and read as "Alpha9 + LeftAlt": the main key, then the modifiers.
    public struct KeyboardShortcut
    {
        readonly KeyCode mainKey;
        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { this.mainKey = mainKey; this.modifiers = modifiers; }

        // True in the frame the main key is pressed while every modifier is held.
        public bool IsDown() => Input.GetKeyDown(mainKey) && modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { mainKey }.Concat(modifiers));

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
