// Stand-in for BepInEx (BepInEx, BepInEx.Bootstrap): the plug-in base class, its attributes and the chain loader's loading of one plug-in.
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
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // As in BepInEx, the plug-in's parts are made in its constructor, from what the chain loader is loading.
        protected BaseUnityPlugin()
        {
            var l = Bootstrap.Chainloader.s_loading;
            if (l.type != GetType()) return;
            Bootstrap.Chainloader.s_loading = default;
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(l.folder, "config", meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static (Type type, string folder) s_loading;

        /// <summary>Host call: loads one plug-in (from its assembly's place) as the chain loader does, its config in <paramref name="folder"/>.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string folder)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            var go = new GameObject("BepInEx_Manager");
            s_loading = (pluginType, Path.GetFullPath(folder));
            try
            {
                return (BaseUnityPlugin)go.AddComponent(pluginType);
            }
            finally { s_loading = default; }
        }
    }
}
