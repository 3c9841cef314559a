/*
 * Stand-in for the BepInEx 6 IL2CPP mod loader: the plug-in attributes, BasePlugin with its
 * config file, log and AddComponent, config entries that raise SettingChanged when their Value
 * changes, log sources writing to the console, the root folder, and the chainloader's list of
 * loaded plug-ins (which the host fills).
 */
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, string VersionRange) : Attribute
    {
        public string DependencyGUID { get; } = DependencyGUID;
        public string VersionRange { get; } = VersionRange;
    }

    public static class Paths
    {
        private static string? _root;

        /* The BepInEx folder; by default ./BepInEx, made when first asked for. */
        public static string BepInExRootPath
        {
            get => _root ??= Directory.CreateDirectory(Path.GetFullPath("BepInEx")).FullName;
            set => _root = Directory.CreateDirectory(value).FullName;
        }
    }

    public sealed class PluginInfo
    {
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public event EventHandler? SettingChanged;

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T>(T value) : ConfigEntryBase
    {
        private T _value = value;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                OnSettingChanged();
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = [];

        /* Binding a setting again returns the entry already bound. */
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_entries.TryGetValue((section, key), out var entry))
            {
                _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            }
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = Logging.Logger.CreateLogSource(GetType().GetCustomAttributes(typeof(BepInPlugin), false)
                .OfType<BepInPlugin>().FirstOrDefault()?.Name ?? GetType().Name);
        }

        public Configuration.ConfigFile Config { get; } = new();

        public Logging.ManualLogSource Log { get; }

        public abstract void Load();

        /* The loader puts the component on a game object of its own, which the engine runs. */
        public T AddComponent<T>() where T : MonoBehaviour => Engine.AddComponent<T>();
    }

    public sealed class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();

        /* Host's side: loaded plug-ins by GUID. */
        public Dictionary<string, PluginInfo> Plugins { get; } = [];
    }
}
