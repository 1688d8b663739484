/*
 * Stand-in for the mod loader's plugin side (namespace BepInEx): the [BepInPlugin] and
 * [BepInDependency] attributes, BaseUnityPlugin (a MonoBehaviour that gets its own config file and
 * log source from its [BepInPlugin] attribute), PluginInfo, and Paths with a root that the start
 * sets through SetRoot.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = System.Version.Parse(version);
    }

    public string GUID { get; }
    public string Name { get; }
    public System.Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
    {
        DependencyGUID = dependencyGuid;
        Flags = flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // The engine stand-in creates components with new/Activator and then calls Awake, so both
    // are ready before any Unity message runs.
    protected BaseUnityPlugin()
    {
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        if (metadata == null)
            throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), saveOnInit: false);
        Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
    }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}

public class PluginInfo
{
    public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        Instance = instance;
    }

    public BepInPlugin Metadata { get; }

    // Settable so the start can register the plugin before creating its component, as a loader
    // does, and fill this in afterwards.
    public BaseUnityPlugin Instance { get; set; }
}

public static class Paths
{
    static string root;

    /// <summary>The loader's folder (the game folder's BepInEx/). Set by the start.</summary>
    public static string BepInExRootPath =>
        root ?? throw new InvalidOperationException("Paths.SetRoot has not been called");

    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    /// <summary>Driver: sets the root (made absolute); creates nothing on disk.</summary>
    public static void SetRoot(string bepInExRoot)
    {
        if (bepInExRoot == null) throw new ArgumentNullException(nameof(bepInExRoot));
        root = Path.GetFullPath(bepInExRoot);
    }
}
