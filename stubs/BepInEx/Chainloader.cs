// Stand-in for the loader's chainloader: loads plug-in assemblies and creates each plug-in on its own object (own code, written from the plug-in's callers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Each path is a plug-in assembly, or a folder whose *.dll are loaded.
        public static void Start(params string[] paths)
        {
            ManualLogSource log = Logger.CreateLogSource("BepInEx");
            foreach (string file in paths.SelectMany(p => Directory.Exists(p) ? Directory.GetFiles(p, "*.dll") : new[] { p }))
            {
                Type[] types;
                try
                {
                    string name = AssemblyName.GetAssemblyName(file).Name;
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
                    types = assembly.GetTypes();
                }
                catch (Exception e)
                {
                    log.LogError("Could not load " + file + ": " + e.Message);
                    continue;
                }
                foreach (Type type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    // Each plug-in gets its own object here and plug-ins load in file order
                    // without dependency sorting, whereas BepInEx adds all plug-ins to one manager
                    // object, sorted by their dependencies.
                    try { new GameObject(metadata.Name).AddComponent(type); }
                    catch (Exception e) { log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {e}"); }
                }
            }
        }
    }
}
