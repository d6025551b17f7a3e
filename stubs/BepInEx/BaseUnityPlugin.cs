// Stand-in for the loader's plug-in base class, plug-in attribute and plug-in info (own code, written from the plug-in's callers).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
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
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute fails here on the null metadata, where
            // BepInEx throws an InvalidOperationException naming the missing attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}
