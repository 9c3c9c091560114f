// Stand-in for BepInEx's plugin loader (not the real BepInEx), host side: orders plugin types by
// their hard dependencies and adds each to one manager GameObject, so its Awake runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        // Loaded plugins by GUID.
        private static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        public static List<BaseUnityPlugin> LoadPlugins(params Type[] pluginTypes)
        {
            var byGuid = new Dictionary<string, Type>();
            foreach (var type in pluginTypes)
            {
                string guid = BepInPlugin.Of(type).GUID;
                // A duplicate GUID, a dependency cycle or a missing hard dependency throws here,
                // and no plugin from the call is loaded. BepInEx's chainloader instead skips only
                // the affected plugin, logs why, and loads the rest.
                if (Plugins.ContainsKey(guid) || byGuid.ContainsKey(guid))
                    throw new InvalidOperationException($"Plugin {guid} is loaded twice");
                byGuid[guid] = type;
            }

            // Depth-first: every hard dependency is placed before the plugin that needs it.
            var order = new List<Type>();
            var visiting = new HashSet<Type>();
            void Visit(Type type)
            {
                if (order.Contains(type)) return;
                if (!visiting.Add(type))
                    throw new InvalidOperationException($"Dependency cycle at {type.FullName}");
                var deps = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency));
                foreach (var dep in deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0))
                {
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var depType)) Visit(depType);
                    else if (!Plugins.ContainsKey(dep.DependencyGUID))
                        throw new InvalidOperationException(
                            $"{BepInPlugin.Of(type).Name} needs {dep.DependencyGUID}, which is not loaded");
                }
                order.Add(type);
            }
            foreach (var type in pluginTypes) Visit(type);

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in order)
            {
                var info = BepInPlugin.Of(type);
                Debug.Write(LogType.Log, "BepInEx", $"Loading [{info.Name} {info.Version}]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                Plugins[info.GUID] = plugin;
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}
