using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PSMan.Core.Enums;
using PSMan.Core.Models;
using PSMan.Data.Repositories;

namespace PSMan.Service.Logging;

/// <summary>
/// Writes all log output for a single script run to disk via direct file I/O.
/// Folder layout: {LogRootPath}/{scriptSlug}/{date}/run-{guid}/
///   output.log  error.log  warning.log  info.log
///   named/{label}.log   (numbered output – each distinct label gets its own file)
/// </summary>
public class RunLogWriter
{
    private readonly IServiceScopeFactory _scopeFactory;

    public RunLogWriter(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Resolves the per-run log folder.
    /// Returns the relative folder portion: {scriptSlug}/{date}/run-{guid}
    /// </summary>
    public string ResolveRunFolder(string scriptSlug)
    {
        // The date is UTC, so a run near midnight can land in a folder dated differently from
        // local time.
        var date = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // A whole new Guid, so runs of one script on one day never share a folder.
        var runSuffix = Guid.NewGuid().ToString("N");
        return Path.Combine(scriptSlug, date, $"run-{runSuffix}");
    }

    /// <summary>
    /// Writes all log streams for a completed run to disk and records them in the database.
    /// Also writes a _meta.json file so the log viewer can show run details without DB access.
    /// Uses a fresh DI scope for each repository access.
    /// </summary>
    public async Task WriteRunLogsAsync(
        ScriptRun run,
        List<string> outputLines,
        List<string> errorLines,
        List<string> warningLines,
        List<string> infoLines,
        ConcurrentQueue<(string Label, string Line)> namedLines)
    {
        // Resolve the actual log root path from settings
        string logRootPath;
        // Settings are read on every call, so a changed LogRootPath applies to the next run
        // written.
        using (var scope = _scopeFactory.CreateScope())
        {
            var settings = await scope.ServiceProvider
                .GetRequiredService<SettingsRepository>().GetAsync();
            logRootPath = settings.LogRootPath;
        }

        // If LogFolder were rooted, Path.Combine would discard logRootPath and use LogFolder
        // alone.
        var runDir = Path.Combine(logRootPath, run.LogFolder);
        Directory.CreateDirectory(runDir);
        // Created even when the run has no named output.
        Directory.CreateDirectory(Path.Combine(runDir, "named"));

        var streamRecords = new List<RunLogStream>();

        // Standard streams
        streamRecords.Add(await WriteStreamAsync(runDir, run.Id, LogStreamType.Output,  null, outputLines));
        // All four standard streams always get a record; an empty stream gets a record but no
        // file.
        streamRecords.Add(await WriteStreamAsync(runDir, run.Id, LogStreamType.Error,   null, errorLines));
        streamRecords.Add(await WriteStreamAsync(runDir, run.Id, LogStreamType.Warning, null, warningLines));
        streamRecords.Add(await WriteStreamAsync(runDir, run.Id, LogStreamType.Information, null, infoLines));

        // Drain named lines into per-label buckets
        var named = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Drains the queue completely. Labels group case-insensitively, so "Disk" and "disk" share
        // one file and the first casing seen becomes the label; line order within a label is kept.
        while (namedLines.TryDequeue(out var kv))
        {
            if (!named.TryGetValue(kv.Label, out var bucket))
                named[kv.Label] = bucket = new List<string>();
            bucket.Add(kv.Line);
        }
        foreach (var (label, lines) in named)
            streamRecords.Add(await WriteStreamAsync(runDir, run.Id, LogStreamType.Named, label, lines));

        // Persist DB records
        using (var scope = _scopeFactory.CreateScope())
        {
            var runRepo = scope.ServiceProvider.GetRequiredService<RunRepository>();
            // Records are persisted only after every file write succeeds; a write failure throws
            // before any record is added.
            foreach (var record in streamRecords)
                await runRepo.AddLogStreamAsync(record);
        }

        // Write _meta.json so the log viewer can show run metadata without DB access
        var meta = new
        {
            run.Id,
            run.ScriptId,
            Status = run.Status.ToString(),
            TriggerSource = run.TriggerSource.ToString(),
            run.StartedAt,
            run.CompletedAt,
            run.ExitCode,
            run.RunAsUser,
            run.ImpersonationSucceeded,
            run.PeakWorkingSetBytes,
            run.AlertSent,
        };
        var metaPath = Path.Combine(runDir, "_meta.json");
        var metaJson = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(metaPath, metaJson);
    }

    /// <summary>
    /// Deletes the log folders of runs older than their script's LogRetentionDays; the run records
    /// stay. Called once at service startup when PurgeLogsOnStartup is set.
    /// </summary>
    public async Task<int> PurgeExpiredLogsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<SettingsRepository>().GetAsync();
        var runRepo  = scope.ServiceProvider.GetRequiredService<RunRepository>();
        var purged   = 0;
        foreach (var script in await scope.ServiceProvider.GetRequiredService<ScriptRepository>().GetAllAsync())
        {
            var (runs, _) = await runRepo.GetPagedAsync(script.Id, 1, int.MaxValue,
                to: DateTime.UtcNow.AddDays(-script.LogRetentionDays));
            foreach (var run in runs)
            {
                var runDir = Path.Combine(settings.LogRootPath, run.LogFolder);
                if (string.IsNullOrEmpty(run.LogFolder) || !Directory.Exists(runDir)) continue;
                Directory.Delete(runDir, recursive: true);
                purged++;
            }
        }
        return purged;
    }

    private static async Task<RunLogStream> WriteStreamAsync(
        string runDir, Guid runId, LogStreamType streamType, string? label, List<string> lines)
    {
        // Paths are relative to runDir: "named/disk.log" for a named label, otherwise the
        // lower-cased enum name such as "output.log".
        var fileName = streamType == LogStreamType.Named
            ? Path.Combine("named", $"{ToFileName(label!).ToLowerInvariant()}.log")
            : $"{streamType.ToString().ToLowerInvariant()}.log";

        var fullPath  = Path.Combine(runDir, fileName);
        long fileSize = 0;
        var highest   = AppLogLevel.Information;

        // With no lines, no file is written; the record keeps size 0 and Information severity.
        if (lines.Count > 0)
        {
            await File.WriteAllLinesAsync(fullPath, lines);
            fileSize = new FileInfo(fullPath).Length;
            highest  = DetermineHighestSeverity(lines);
        }

        return new RunLogStream
        {
            Id               = Guid.NewGuid(),
            ScriptRunId      = runId,
            StreamType       = streamType,
            NamedStreamLabel = label,
            RelativeFilePath = fileName,
            FileSizeBytes    = fileSize,
            LineCount        = lines.Count,
            HighestSeverity  = highest,
        };
    }

    private static string ToFileName(string label)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars   = label.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Slashes are replaced explicitly because GetInvalidFileNameChars differs by platform;
            // "db/main" becomes "db_main".
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '/' || chars[i] == '\\')
                chars[i] = '_';
        }
        return new string(chars);
    }

    private static AppLogLevel DetermineHighestSeverity(List<string> lines)
    {
        var highest = AppLogLevel.Information;
        foreach (var line in lines)
        {
            // Returns at the first error or critical line since nothing ranks higher; markers are
            // matched case-sensitively as substrings.
            if (line.Contains("[ERROR]") || line.Contains("[CRITICAL]"))
                return AppLogLevel.Error;
            if (line.Contains("[WARN]") && highest < AppLogLevel.Warning)
                highest = AppLogLevel.Warning;
        }
        return highest;
    }
}
