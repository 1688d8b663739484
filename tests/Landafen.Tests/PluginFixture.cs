/*
 * Starts the plugin once per test run, the way the start and the loader do: a game folder in a
 * temporary directory, the loader's root set to its BepInEx/ folder, a listener that keeps every
 * log line, the disk log the start keeps, and LandafenPlugin added to the loader's GameObject. An
 * old standalone config is put there first, so the start is a first run that imports it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Landafen;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Landafen.Tests;

[CollectionDefinition("Plugin")]
public class PluginCollection : ICollectionFixture<PluginFixture> { }

public sealed class LogCapture : ILogListener
{
    public readonly List<string> Lines = new();
    public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Lines) Lines.Add(eventArgs.ToString()); }
    public void Dispose() { }
    public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
}

public sealed class PluginFixture
{
    public static readonly string GameFolder = Path.Combine(Path.GetTempPath(), "landafen-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly LogCapture Log = new();
    public static string ConfigPath => Path.Combine(Paths.ConfigPath, "Landafen.cfg");
    public static string OldStaminaConfig => Path.Combine(Paths.ConfigPath, "FasterStaminaRegen.cfg");
    public const string OldStaminaText = "[General]\n\nRegen Speed Multiplier = 4\n";
    public static string OldLastStandConfig => Path.Combine(Paths.ConfigPath, "LastStand.cfg");
    public const string OldLastStandText = "[Voice]\n\nVoice Lines = I donâ€™t know â€” run\n";

    public LandafenPlugin Plugin { get; }

    public PluginFixture()
    {
        Paths.SetRoot(Path.Combine(GameFolder, "BepInEx"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(OldStaminaConfig, OldStaminaText);
        File.WriteAllText(OldLastStandConfig, OldLastStandText);
        BepInEx.Logging.Logger.Listeners.Add(Log);
        BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));

        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(LandafenPlugin), typeof(BepInPlugin));
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo(metadata, null);
        Plugin = manager.AddComponent<LandafenPlugin>();
        Chainloader.PluginInfos[metadata.GUID].Instance = Plugin;
    }

    public static string ConfigText() => File.ReadAllText(ConfigPath);

    // Runs the start as a separate process on a game folder, for three seconds; the engine's log
    // is in the folder the game runs in.
    public static (int exit, string output) RunStart(string gameFolder)
    {
        var testsBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = testsBin.Parent.Parent.Parent.Parent.Parent.FullName;
        string host = Path.Combine(root, "examples", "Host", "bin", testsBin.Parent.Name, testsBin.Name, "Host.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = gameFolder };
        foreach (var a in new[] { host, gameFolder, "--seconds", "3" }) start.ArgumentList.Add(a);
        using var process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}
