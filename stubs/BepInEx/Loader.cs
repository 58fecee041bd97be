// Stand-in for the plug-in loader: plug-in base class and attributes, paths, input, logging and the chain loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version != null && !Version.Contains('.') ? Version + ".0" : Version, out Version parsed) ? parsed : new Version(0, 0);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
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

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        public string IncompatibilityGUID { get; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo info;
        private ManualLogSource logger;
        private ConfigFile config;

        public PluginInfo Info
        {
            get
            {
                if (info == null)
                {
                    // BepInEx fills Info, Logger and Config in the plug-in's constructor and
                    // throws when the class has no BepInPlugin attribute; this stub fills them on
                    // first use and falls back to the type's name.
                    BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || !Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
                    {
                        info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                    }
                    if (info.Instance is null)
                    {
                        info.Instance = this;
                    }
                }
                return info;
            }
        }

        protected ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata?.Name ?? GetType().Name);

        /// <summary>
        /// BepInEx passes the plug-in's metadata so the saved file is headed with its name and
        /// GUID; this stub passes none.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().FullName) + ".cfg"), false);
    }

    public static partial class Paths
    {
        private static string configPath;

        // Default: the folder named by BEPINEX_CONFIG_PATH, else <temp>/BepInEx/config.
        public static string ConfigPath => configPath ??= Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") is { Length: > 0 } named
            ? Path.GetFullPath(named) : Path.Combine(Path.GetTempPath(), "BepInEx", "config");

        // Stand-in extra: the host and tests choose the settings folder.
        public static void SetConfigPath(string path) => configPath = path == null ? null : Path.GetFullPath(path);
    }

    public partial interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static partial class UnityInput
    {
        /// <summary>
        /// BepInEx picks Unity's new input system when it is present; this stub always reads the
        /// legacy Input class.
        /// </summary>
        public static IInputSystem Current { get; } = new LegacyInput();

        private sealed partial class LegacyInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }
        /// <summary>
        /// BepInEx hands each entry to its registered log listeners; this stub writes it straight
        /// to the console and Logger.Lines, and offers no LogFatal, LogMessage or LogDebug.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static partial class Logger
    {
        // Stand-in extra: every line written, in order, for tests to read (and clear).
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ": " + source + "] " + data;
            lock (Lines)
            {
                Lines.Add(line);
            }
            System.Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static ManualLogSource log;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in extra: loads one plug-in as the loader does (registers it, puts it on its own
        // GameObject, which runs Awake). Returns null when a hard dependency is missing or an
        // incompatible plug-in is loaded; an already loaded GUID returns the loaded plug-in.
        public static PluginInfo Load(Type pluginType)
        {
            log ??= BepInEx.Logging.Logger.CreateLogSource("BepInEx");
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute.");
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded))
            {
                log.LogWarning("Skipping [" + metadata.Name + "]: a plug-in with GUID " + metadata.GUID + " is already loaded.");
                return loaded;
            }
            foreach (BepInDependency dependency in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    log.LogError("Could not load [" + metadata.Name + "]: it needs " + dependency.DependencyGUID + ".");
                    return null;
                }
            }
            foreach (BepInIncompatibility incompatibility in pluginType.GetCustomAttributes<BepInIncompatibility>())
            {
                if (PluginInfos.ContainsKey(incompatibility.IncompatibilityGUID))
                {
                    log.LogError("Could not load [" + metadata.Name + "]: it is incompatible with " + incompatibility.IncompatibilityGUID + ".");
                    return null;
                }
            }
            PluginInfo info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            info.Instance = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(pluginType);
            return info;
        }
    }
}
