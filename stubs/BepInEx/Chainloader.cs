/*
 * Stand-in for the mod loader's plugin list (BepInEx.Bootstrap.Chainloader). It holds the
 * plugins the start loaded, keyed by GUID; the start adds its own plugin here.
 */
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
}
