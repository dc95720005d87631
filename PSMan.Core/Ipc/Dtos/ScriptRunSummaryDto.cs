using PSMan.Core.Enums;

namespace PSMan.Core.Ipc.Dtos;

public class ScriptRunSummaryDto
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    public string ScriptName { get; set; } = string.Empty;
    public RunStatus Status { get; set; }
    public RunTriggerSource TriggerSource { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>(CompletedAt - StartedAt) when CompletedAt is set; null while still running.</summary>
    public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : null;

    public string? ErrorSummary { get; set; }
    public string? RunAsUser { get; set; }
}

/// <summary>Full detail for get-run responses.</summary>
public class ScriptRunDetailDto : ScriptRunSummaryDto
{
    public string LogFolder { get; set; } = string.Empty;
    public List<RunLogStreamDto> LogStreams { get; set; } = [];
    public bool ImpersonationSucceeded { get; set; }
    public int? ExitCode { get; set; }
    /// <summary>Peak memory the script's process tree reached during this run.</summary>
    public long PeakWorkingSetBytes { get; set; }
    public bool AlertSent { get; set; }
}

public class RunLogStreamDto
{
    public Guid Id { get; set; }
    public LogStreamType StreamType { get; set; }
    public string? NamedStreamLabel { get; set; }
    public string RelativeFilePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public int LineCount { get; set; }
    public AppLogLevel HighestSeverity { get; set; }

    /// <summary>Display name — the stream type, or the NamedStreamLabel for Named streams.</summary>
    public string DisplayName => StreamType == LogStreamType.Named ? NamedStreamLabel ?? "Named" : StreamType.ToString();
}
