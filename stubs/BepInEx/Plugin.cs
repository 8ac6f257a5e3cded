// Stand-in for BepInEx's plug-in loading: attributes, BaseUnityPlugin, Chainloader, Paths and ThreadingHelper (BepInEx can't be had here).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // As BepInEx does, the plug-in's Info, Logger and Config are set when the component is created, before Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // Stand-in only setter: the host points it at <game folder>/BepInEx/config before loading the plug-in.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class ThreadingHelper : MonoBehaviour
    {
        static ThreadingHelper instance;
        public static ThreadingHelper Instance => instance ? instance : instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();

        // Runs the action on the main thread, in the next EngineLoop.Tick.
        public void StartSyncInvoke(Action action) => EngineLoop.Enqueue(action);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
