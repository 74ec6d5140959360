// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Logging, BepInEx.Bootstrap): the plug-in base
// class with its config file and log, the [BepInPlugin] attribute, the config folder, and a Chainloader
// that the host calls to load the plug-in from its assembly. Written from what src/ and the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Marks the plug-in class: its GUID, name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// What the loader knows about one loaded plug-in.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// The loader's folders. The host (or a test) sets ConfigPath before the plug-in loads.
    /// </summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// The plug-in base class. As under the loader, the config file (GUID.cfg in the config folder,
    /// saved on every change) and the log named after the plug-in exist once the object is constructed,
    /// so Awake can use them.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = Bootstrap.Chainloader.GetMetadata(GetType());
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Config.SaveOnConfigSet = true;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log: each line goes to standard output as "[Level  :Source] message".
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads a plug-in the way the loader does: finds the [BepInPlugin] class, records it in
    /// PluginInfos, gives it a GameObject of its own and adds it there, so its Awake runs.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Host side: loads the plug-in class of the assembly and returns the added instance.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            foreach (Type type in types)
            {
                if (type == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)
                    || type.GetCustomAttribute<BepInPlugin>() == null)
                {
                    continue;
                }
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                GameObject manager = new GameObject(metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(manager);
                return (BaseUnityPlugin)manager.AddComponent(type);
            }
            throw new InvalidOperationException("no [BepInPlugin] class in " + assembly.GetName().Name);
        }

        internal static BepInPlugin GetMetadata(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException(type.FullName + " has no [BepInPlugin] attribute");
            }
            return metadata;
        }
    }
}
