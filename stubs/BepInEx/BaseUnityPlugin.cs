// Stand-in for BepInEx's plugin base and attributes (not the real BepInEx): a plugin is a
// MonoBehaviour whose Config and Logger (named after its BepInPlugin) exist before its Awake runs.
using System;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        internal static BepInPlugin Of(Type pluginType)
        {
            var info = (BepInPlugin)GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (info == null)
                throw new InvalidOperationException($"{pluginType.FullName} has no BepInPlugin attribute");
            return info;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        internal string DependencyGUID { get; }
        internal DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = BepInPlugin.Of(GetType());
            // The config is kept in memory only, whereas BepInEx gives each plugin a config file
            // on disk, named after its GUID, in its config folder.
            Config = new ConfigFile();
            Logger = new ManualLogSource(info.Name);
        }
    }
}
