// Stand-in for BepInEx so the plug-in can run here: the plug-in base class, its attributes and the folder paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the raw string; BepInEx parses it into a System.Version, which is null when
        /// parsing fails.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
            Flags = DependencyFlags.HardDependency;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumDependencyVersion { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx sets this root itself under the game folder at startup; here it defaults to a
        /// BepInEx folder under the app's base directory until SetRoot changes it.
        /// </summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        // Called by the host (the stand-in for the mod loader) before any plug-in is created.
        public static void SetRoot(string bepInExRootPath)
        {
            BepInExRootPath = Path.GetFullPath(bepInExRootPath);
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
            {
                throw new InvalidOperationException("Plugin " + GetType().FullName + " has no [BepInPlugin] attribute.");
            }
            Metadata = meta;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        internal BepInPlugin Metadata { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
