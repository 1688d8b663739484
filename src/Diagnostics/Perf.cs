/*
 * Counts frames over windows of about one second of unscaled time, so pausing the game or changing
 * its time scale doesn't change the figure. Fps is the rate of the last full window and stays 0
 * until the first window ends.
 */
using UnityEngine;

namespace Landafen.Diagnostics;

internal static class Perf
{
    /// <summary>
    /// Frames per second over the last window, for the "Now:" line of every report.
    /// </summary>
    internal static float Fps { get; private set; }

    private static int frames;

    /// <summary>
    /// Negative until the first Tick, so the first window starts at the first frame counted and
    /// not at the start of the game.
    /// </summary>
    private static float windowStart = -1f;

    internal static void Tick()
    {
        float now = Time.unscaledTime;
        if (windowStart < 0f)
        {
            windowStart = now;
            return;
        }

        frames++;
        // 60 frames counted over 1.0 s give 60; the window then starts again from this frame.
        if (now - windowStart >= 1f)
        {
            Fps = frames / (now - windowStart);
            frames = 0;
            windowStart = now;
        }
    }
}
