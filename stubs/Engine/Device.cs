/*
 * Stand-in for the engine's view of the machine (SystemInfo, QualitySettings, FullScreenMode and
 * UnityEngine.Rendering.GraphicsDeviceType): the operating system, processor and memory come from
 * the running .NET process; there is no graphics device, so it reports the engine's Null device,
 * in a window (Screen is in IMGUI.cs).
 */
using System;
using System.Runtime.InteropServices;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine
{
    public enum FullScreenMode { Windowed = 3 }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576L);
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class QualitySettings
    {
        public static int GetQualityLevel() => 0;
    }
}
