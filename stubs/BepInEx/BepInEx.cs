// Stand-in for BepInEx, the plug-in loader: the BepInPlugin attribute, BaseUnityPlugin with its
// Logger and Config, ManualLogSource and Paths. Not BepInEx: only what the mods call.
using System;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>Where config files go; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource m_logger;
        private ConfigFile m_config;

        private BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        protected ManualLogSource Logger => m_logger ??= new ManualLogSource(Info?.Name ?? GetType().Name);
        public ConfigFile Config => m_config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().FullName) + ".cfg"), true);
    }
}
