/*
 * Records every error, exception and assert Unity reports, from any thread. The recent entries and
 * a total are kept under one lock for crash flags and reports. Repeats are counted by message and
 * first stack line, so full details are logged only for the first few of each kind.
 */
using System;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;

namespace Landafen.Diagnostics;

internal static class ErrorLog
{
    internal struct Entry
    {
        public string Time;

        public LogType Type;

        public string Text;

        public string Stack;
    }

    private const int KeepRecent = 25;

    private const int DetailsPerError = 3;

    private static readonly object gate = new object();

    private static readonly Queue<Entry> recent = new Queue<Entry>();

    private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();

    private static int total;

    /// <summary>
    /// Per-thread, so that a log raised by this handler on the same thread returns at once instead
    /// of recursing.
    /// </summary>
    [ThreadStatic]
    private static bool busy;

    internal static int Total
    {
        get
        {
            lock (gate)
            {
                return total;
            }
        }
    }

    internal static void Start()
    {
        Application.logMessageReceivedThreaded += OnLog;
    }

    private static void OnLog(string condition, string stack, LogType type)
    {
        // Warnings and plain logs are ignored, so only the three error types are counted.
        if (busy || (type != LogType.Exception && type != LogType.Error && type != LogType.Assert))
        {
            return;
        }

        busy = true;
        try
        {
            condition = condition ?? "";
            stack = (stack ?? "").TrimEnd();
            int times;
            lock (gate)
            {
                total++;
                recent.Enqueue(new Entry
                {
                    Time = DateTime.Now.ToString("HH:mm:ss"),
                    Type = type,
                    Text = Reports.Cut(condition, 600),
                    Stack = Reports.Cut(stack, 2500)
                });
                // Only the 25 newest entries are kept; the oldest is dropped first.
                while (recent.Count > KeepRecent)
                {
                    recent.Dequeue();
                }

                // Joining the message with only the first stack line groups repeats of the same
                // error from the same place.
                string key = condition + "|" + FirstLine(stack);
                seen.TryGetValue(key, out times);
                seen[key] = ++times;
                // Once more than 2000 kinds are counted, all counts restart from zero, which keeps
                // the dictionary bounded.
                if (seen.Count > 2000)
                {
                    seen.Clear();
                }
            }

            // The same error seen 5 times logs details on its 1st, 2nd and 3rd occurrence, then no
            // more until the counts restart.
            if (times <= DetailsPerError && stack.Length > 0 && Plugin.Enabled.Value && Plugin.ErrorDetails.Value)
            {
                Plugin.Log.LogWarning("Error details" + ((times > 1) ? string.Format(" (seen {0} times)", times) : "") + ": " + Reports.Cut(condition, 300) + Environment.NewLine + Reports.Cut(stack, 3000));
            }
        }
        catch
        {
        }
        finally
        {
            busy = false;
        }
    }

    private static string FirstLine(string text)
    {
        int cut = text.IndexOf('\n');
        return (cut < 0) ? text : text.Substring(0, cut);
    }

    internal static List<Entry> Recent()
    {
        lock (gate)
        {
            // Returns a copy, so callers can go through it while new errors keep arriving.
            return recent.ToList();
        }
    }

    internal static string LastShort()
    {
        lock (gate)
        {
            return (recent.Count == 0) ? null : Reports.Cut(recent.Last().Text, 200);
        }
    }
}
