/*
 * Stand-in for the content library (REPOLib). The modules import its namespace REPOLib.Modules;
 * the registries that they call are added here as the modules come into the build.
 */
namespace REPOLib.Modules
{
    public static class Items { }
}
