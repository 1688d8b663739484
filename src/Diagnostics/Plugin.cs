/*
 * Binds the four settings, then starts the error log and the crash check, which both read them,
 * listens for stuck-loading reports from other players, and creates one hidden object kept across
 * scenes. That object's Update drives the crash flag's heartbeat, the load watch, the frame-rate
 * counter and the report notice every frame, each in its own try block so one failing never stops
 * the others.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace Landafen.Diagnostics;

internal static class Plugin
{
    /// <summary>
    /// Assigned first in Init. ErrorLog also logs through it from other threads.
    /// </summary>
    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<bool> Enabled = null!, CrashReports = null!, ErrorDetails = null!;

    /// <summary>
    /// At least 1, since a save prunes to it right after writing: 0 would delete the report just
    /// saved.
    /// </summary>
    internal static ConfigEntry<int> KeepReports = null!;

    internal static void Init(ModuleConfig Config, ManualLogSource Logger)
    {
        Log = Logger;

        // Every Bind comes before the starts below: CrashCheck.Start reads Enabled and
        // CrashReports, and a crash report it saves prunes to KeepReports.
        Enabled = Config.Bind("General", "Enabled", true,
            "Watch for crashes, errors and stuck loading screens, and write reports about them to " +
            "BepInEx\\Landafen\\reports to send along when asking for help.");
        CrashReports = Config.Bind("Reports", "Crash Reports", true,
            "When the last game crashed or didn't close normally, write a crash report at the next start.");
        ErrorDetails = Config.Bind("Reports", "Error Details", true,
            "Write the first few of each kind of error to the log with its stack.");
        KeepReports = Config.Bind("Reports", "Keep Reports", 20,
            new ConfigDescription("How many reports to keep; the oldest ones beyond this are deleted.",
                new AcceptableValueRange<int>(1, 100)));

        ErrorLog.Start();
        CrashCheck.Start();
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

        var obj = new GameObject("Landafen Diagnostics");
        // Keeps the object, and with it the component, alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(obj);
        obj.hideFlags = HideFlags.HideAndDontSave;
        obj.AddComponent<DiagnosticsController>();
    }

    private static void OnEvent(EventData photonEvent)
    {
        // Catching here keeps a malformed event from throwing back into Photon's event dispatch.
        try { Net.OnEvent(photonEvent); }
        catch (Exception e) { Log.LogError("Network message error: " + e); }
    }
}

internal sealed class DiagnosticsController : MonoBehaviour
{
    void Update()
    {
        // The order is fixed: the load watch comes before the heartbeat, so the flag file shows
        // this frame's loading state.
        try { LoadWatch.Tick(); }
        catch (Exception e) { Plugin.Log.LogError("Load watch error: " + e); }

        try { CrashCheck.Heartbeat(); }
        catch (Exception e) { Plugin.Log.LogError("Crash check error: " + e); }

        try { Perf.Tick(); Hud.Tick(); }
        catch (Exception e) { Plugin.Log.LogError("Report notice error: " + e); }
    }
}
