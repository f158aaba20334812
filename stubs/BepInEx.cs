// Stand-in for the BepInEx mod loader's plugin API: the plugin attribute and base class, settings
// kept in memory (no .cfg file) and a log source that writes to the console.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub keeps only the name, while BepInEx's attribute also keeps the GUID and the
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name);

        public ConfigFile Config { get; } = new ConfigFile();

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new();

        /// <summary>Binding a section and key again gives the entry bound first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!entries.TryGetValue((section, key), out object entry))
                entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        /// <summary>A value set outside the acceptable values is brought back inside them.</summary>
        public T Value
        {
            get => value;
            // A changed value raises no SettingChanged event here, unlike BepInEx.
            set => this.value = Description?.AcceptableValues == null
                ? value
                : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts a minimum above the maximum, while BepInEx's range throws an
        /// ArgumentException for that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}
