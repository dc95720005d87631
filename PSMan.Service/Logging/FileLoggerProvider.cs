/*
 * Writes log entries at Information level and above as single timestamped lines to one file. Every
 * logger this provider creates shares its path and a single lock object, so the size check,
 * rotation and append for each entry are serialized within the process. When the file exceeds 5 MB
 * it is renamed with an .old suffix, replacing any earlier one, and a new file is started.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PSMan.Service.Logging;

/// <summary>
/// Minimal ILoggerProvider that writes structured lines to a service log file.
/// No third-party dependency required.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly object _lock = new();

    public FileLoggerProvider(string path)
    {
        _path = path;
        // Failure to create the folder is ignored, so later writes fail inside the catch in Log
        // and their lines are dropped.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); } catch { }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, _path, _lock);
    public void Dispose() { }
}

internal sealed class FileLogger : ILogger
{
    private readonly string  _category;
    private readonly string  _path;
    private readonly object  _lock;

    internal FileLogger(string category, string path, object lockObj)
    {
        // Keeps only the text after the last dot, so "PSMan.Service.Scheduling.ScriptJob" becomes
        // "ScriptJob".
        _category = category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category;
        _path     = path;
        _lock     = lockObj;
    }

    public IDisposable? BeginScope<TState>(TState state) => NullScope.Instance;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;

        var msg = formatter(state, exception);
        // Entries with neither text nor an exception produce no line.
        if (string.IsNullOrEmpty(msg) && exception is null) return;

        // Trace and Debug never reach this point because of IsEnabled, so Information and anything
        // unlisted are written as INF.
        var level  = logLevel switch { LogLevel.Warning => "WRN", LogLevel.Error => "ERR", LogLevel.Critical => "CRT", _ => "INF" };
        var line   = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] [{_category}] {msg}";
        if (exception is not null) line += Environment.NewLine + exception.ToString();

        lock (_lock)
        {
            try
            {
                // Rotate: if file > 5 MB, rename to .old and start fresh
                if (File.Exists(_path) && new FileInfo(_path).Length > 5_242_880L)
                {
                    var old = _path + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(_path, old);
                }
                // The file is opened and closed for each line, and FileShare.ReadWrite lets other
                // processes read it while it is open.
                using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var sw = new StreamWriter(fs);
                sw.WriteLine(line);
            }
            catch { /* Never let logging break the service */ }
        }
    }
}

internal sealed class NullScope : IDisposable
{
    private NullScope() { }
    public static NullScope Instance { get; } = new();
    public void Dispose() { }
}
