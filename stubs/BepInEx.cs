// Stand-in for the BepInEx plugin loader: the plugin base class with its log and its config file,
// which really reads and writes the plugin's .cfg file, and the UnpatchSelf that the loader's
// Harmony build adds.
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
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx's attribute keeps it as its
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) => _name = name;
        /// <summary>
        /// This stub prints straight to standard output; BepInEx hands each entry to its registered
        /// log listeners instead.
        /// </summary>
        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();
        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw here, where BepInEx's Deserialize logs
            // the error and returns an empty shortcut.
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get => _value;
            // This stub saves the whole file on every set, equal value or not, and raises no
            // SettingChanged event; BepInEx returns early when the new value equals the old one
            // and otherwise raises that event, which also leads to the save.
            set { _value = (T)(Description.AcceptableValues?.Clamp(value) ?? value); File.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : Enumerable.Empty<string>())
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (equals > 0 && !line.StartsWith('#'))
                    _read[section + "/" + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A second Bind of the same section and key adds another entry here, so Save writes
            // the key twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            entry.BoxedValue = _read.TryGetValue(section + "/" + key, out var text) ? Parse(text, typeof(T)) : defaultValue;
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                    text.AppendLine("## " + entry.Description.Description).AppendLine($"{entry.Key} = {Format(entry.BoxedValue)}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        private static string Format(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            Color c => string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(v => Format(v))),
            Vector2 v => Format(v.x) + ", " + Format(v.y),
            _ => value.ToString()
        };

        private static object Parse(string text, Type type)
        {
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(text);
            var n = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return type == typeof(Color) ? new Color(n[0], n[1], n[2], n[3]) : type == typeof(Vector2) ? new Vector2(n[0], n[1]) : n[0];
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
