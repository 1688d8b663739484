/*
 * Stand-in for the mod loader's logging (BepInEx.Logging): log levels, log sources that hand every
 * line at once to each listener in Logger.Listeners, and the console and disk listeners
 * (LogOutput.log in the loader's root) that the start adds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug,
}

public interface ILogSource
{
    string SourceName { get; }
}

public interface ILogListener : IDisposable
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }

    // "[Info   :Landafen] text"
    public override string ToString() => string.Format("[{0,-7}:{1}] {2}", Level, Source?.SourceName, Data);
}

public static class Logger
{
    static readonly ListenerList listeners = new ListenerList();

    public static ICollection<ILogListener> Listeners => listeners;

    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

    // A snapshot, so a listener may add or remove listeners (or another thread may) mid-line.
    internal static ILogListener[] Snapshot() => listeners.ToArray();

    /// <summary>A list that logging threads and the main thread can share.</summary>
    sealed class ListenerList : ICollection<ILogListener>
    {
        readonly List<ILogListener> items = new List<ILogListener>();

        public int Count { get { lock (items) return items.Count; } }
        public bool IsReadOnly => false;

        public void Add(ILogListener item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            lock (items) items.Add(item);
        }

        public bool Remove(ILogListener item) { lock (items) return items.Remove(item); }
        public bool Contains(ILogListener item) { lock (items) return items.Contains(item); }
        public void Clear() { lock (items) items.Clear(); }
        public void CopyTo(ILogListener[] array, int arrayIndex) { lock (items) items.CopyTo(array, arrayIndex); }
        public ILogListener[] ToArray() { lock (items) return items.ToArray(); }

        public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

public class ManualLogSource : ILogSource
{
    internal ManualLogSource(string sourceName)
    {
        SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
    }

    public string SourceName { get; }

    /// <summary>Hands the line to every listener before returning.</summary>
    public void Log(LogLevel level, object data)
    {
        var eventArgs = new LogEventArgs(data, level, this);
        foreach (ILogListener listener in Logger.Snapshot())
            listener.LogEvent(this, eventArgs);
    }

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
}

public class ConsoleLogListener : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());

    public void Dispose() { }
}

public class DiskLogListener : ILogListener
{
    readonly object gate = new object();

    /// <summary>Writes to localPath (e.g. "LogOutput.log") inside Paths.BepInExRootPath.</summary>
    public DiskLogListener(string localPath)
    {
        string path = Path.Combine(Paths.BepInExRootPath, localPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Others may read (and delete) the file while it is open, as the session log does.
        var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        LogWriter = new StreamWriter(stream, new UTF8Encoding(false));
    }

    /// <summary>Null once disposed.</summary>
    public TextWriter LogWriter { get; private set; }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (gate)
        {
            if (LogWriter == null) return;
            LogWriter.WriteLine(eventArgs.ToString());
            LogWriter.Flush();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
