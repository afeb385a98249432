// Stand-in for BepInEx, not BepInEx itself: the plug-in attributes, a loader that registers every
// plug-in's GUID and then creates each plug-in on its own GameObject (which runs its Awake), a
// logger that writes to the console, and settings held in memory.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Flags is accepted but never stored, unlike BepInEx, which keeps it on the attribute, so
        /// hard and soft dependencies count alike here.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads the plug-ins of these assemblies as BepInEx loads its plug-in folder: all GUIDs
        // first, then each plug-in after those it depends on.
        public static void Start(params Assembly[] pluginAssemblies)
        {
            var plugins = new List<Type>();
            foreach (Type type in pluginAssemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    plugins.Add(type);
                }
            }
            // Plug-ins with no dependency among the registered GUIDs load first and the rest
            // after, each group in type order. BepInEx instead sorts by the whole dependency chain
            // and skips a plug-in whose hard dependency is missing, which never happens here.
            foreach (Type type in plugins.OrderBy(type => type.GetCustomAttributes<BepInDependency>().Any(dependency => PluginInfos.ContainsKey(dependency.DependencyGUID))))
            {
                PluginInfo info = PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID];
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                var go = new GameObject(info.Metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a fresh entry held only in memory, unlike BepInEx, which returns the
        /// same entry for a repeated section and key and saves values to a file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            new ConfigEntry<T>(defaultValue, configDescription);
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase acceptableValues;
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            acceptableValues = description?.AcceptableValues;
            Value = defaultValue;
        }

        // As in BepInEx, a value outside the acceptable range is clamped into it.
        public T Value
        {
            get => value;
            set => this.value = acceptableValues == null ? value : (T)acceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(min) < 0 ? min : given.CompareTo(max) > 0 ? max : given;
        }
    }
}
