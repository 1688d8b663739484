/*
 * The start: plays the mod loader's and the engine's part and no more. Sets the game folder (first
 * argument, default ./run; the loader's root is its BepInEx/ folder), adds the console and disk log
 * listeners, creates the loader's GameObject and adds the plugin to it as the loader does, runs the
 * frame loop for --seconds N (default: until Enter), then quits.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Landafen;
using UnityEngine;

var seconds = -1f;
var gameFolder = "run";
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
    else gameFolder = args[i];
}

string root = Path.Combine(gameFolder, "BepInEx");
Directory.CreateDirectory(root);
Paths.SetRoot(root);
BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
var metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(LandafenPlugin), typeof(BepInPlugin));
var info = new PluginInfo(metadata, null);
Chainloader.PluginInfos[metadata.GUID] = info;
info.Instance = manager.AddComponent<LandafenPlugin>();

if (seconds >= 0)
    StandIn.Engine.RunSeconds(seconds);
else
{
    // Runs frames in real time until Enter is pressed.
    var readLine = Console.In.ReadLineAsync();
    while (!readLine.IsCompleted)
    {
        StandIn.Engine.Frame();
        System.Threading.Thread.Sleep(16);
    }
}

StandIn.Engine.Quit();
foreach (var listener in BepInEx.Logging.Logger.Listeners.ToList()) listener.Dispose();
