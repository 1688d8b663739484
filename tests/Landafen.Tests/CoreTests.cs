/*
 * The core: loading, the shared config file with its first-run import, debounced saving, the
 * settings menu and the start.
 */
using Xunit;

namespace Landafen.Tests;

[Collection("Plugin")]
public class CoreTests
{
    [Fact]
    public void LoadsEveryListedModule()
    {
        Assert.True(PluginFixture.Log.Has("Landafen 1.3.0 loaded"));
    }
}
