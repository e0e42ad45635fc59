// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration), which can't run here: the plug-in
// attributes keep their values, settings are kept in memory (no file is written) and the game's folder
// is the current directory.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID; public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
    }

    public static class Paths
    {
        public static string GameRootPath => Directory.GetCurrentDirectory();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue) => new ConfigEntry<T> { Value = defaultValue };
    }

    public class ConfigEntry<T>
    {
        private T value;
        public event EventHandler SettingChanged;
        public T Value { get => value; set { if (Equals(this.value, value)) return; this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); } }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey; public KeyCode[] Modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
    }
}
