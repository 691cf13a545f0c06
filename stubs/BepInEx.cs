// Plain stand-in for the parts of BepInEx that the plugin uses; not the loader itself.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; } = default!;
    }

    public class ConfigFile
    {
        /// <summary>
        /// Bind here ignores section, key and description and hands back a new entry holding the
        /// default, unlike BepInEx, which writes the entry to the config file and loads any value
        /// saved there.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T> { Value = defaultValue };
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads a plugin as the loader does: adds the assembly's [BepInPlugin] class to a new GameObject.</summary>
        public static BaseUnityPlugin Load(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            return (BaseUnityPlugin)new GameObject().AddComponent(type);
        }
    }
}
