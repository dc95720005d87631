using PSMan.Core.Ipc.Dtos;
using PSMan.Core.Models;
using PSMan.Core.Enums;

namespace PSMan.Core.Ipc.Commands;

#region Server → Client push messages

/// <summary>Pushed to all subscribed clients when a run begins.</summary>
public class PushRunStarted
{
    public Guid RunId { get; set; }
    public Guid ScriptId { get; set; }
    public string ScriptName { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public RunTriggerSource TriggerSource { get; set; }
}

/// <summary>Pushed when a run finishes, with its terminal status.</summary>
public class PushRunCompleted
{
    public Guid RunId { get; set; }
    public Guid ScriptId { get; set; }
    public RunStatus FinalStatus { get; set; }
    public DateTime CompletedAt { get; set; }
    /// <summary>
    /// Null when the run ended before a process started, matching ScriptRun.ExitCode.
    /// </summary>
    public int? ExitCode { get; set; }
    public string? ErrorSummary { get; set; }
}

/// <summary>
/// Pushed for each forwarded log line while a run is in progress.
/// <see cref="NamedLabel"/> is populated only when <see cref="Stream"/> is
/// <see cref="LogStreamType.Named"/>.
/// </summary>
public class PushLogLine
{
    public Guid RunId { get; set; }
    public LogStreamType Stream { get; set; }
    /// <summary>Null for non-named streams.</summary>
    public string? NamedLabel { get; set; }
    public DateTime Timestamp { get; set; }
    public string Line { get; set; } = string.Empty;
}

/// <summary>Pushed when a scheduled job fires or is registered/unregistered.</summary>
public class PushSchedulerEvent
{
    public Guid ScriptId { get; set; }
    public string ScriptName { get; set; } = string.Empty;
    public string EventDescription { get; set; } = string.Empty;
    public DateTime? NextFireTime { get; set; }
}

/// <summary>Pushed when AutoRestart fires and a run is about to be re-queued.</summary>
public class PushRestartScheduled
{
    public Guid RunId { get; set; }
    public Guid ScriptId { get; set; }
    /// <summary>
    /// Seconds to wait before the re-queued run starts; it comes from the script's
    /// RestartDelaySeconds.
    /// </summary>
    public int DelaySeconds { get; set; }
}

#endregion

#region service-status

public class ServiceStatusResponse
{
    public bool IsRunning { get; set; }
    public DateTime StartedAt { get; set; }
    public int ActiveRunCount { get; set; }
    public int ScheduledJobCount { get; set; }
    public string Version { get; set; } = string.Empty;
}

#endregion

#region get-run-history

/// <summary>The filters and paging of RunRepository.GetPagedAsync; Page is 1-based.</summary>
public class GetRunHistoryRequest
{
    public Guid? ScriptId { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 100;
    public RunStatus? Status { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
}

public class GetRunHistoryResponse
{
    public List<ScriptRunSummaryDto> Runs { get; set; } = [];
    /// <summary>
    /// TotalCount can be larger than Runs.Count when only a page of history is returned.
    /// </summary>
    public int TotalCount { get; set; }
}

#endregion

#region get-run

public class GetRunRequest
{
    public Guid RunId { get; set; }
}

public class GetRunResponse
{
    public ScriptRunDetailDto Run { get; set; } = null!;
    /// <summary>
    /// The service's configured log root — Run.LogFolder is a relative path
    /// under it.
    /// </summary>
    public string LogRootPath { get; set; } = string.Empty;
}

#region get-run-log-streams

public class GetRunLogStreamsRequest
{
    public Guid RunId { get; set; }
}

public class GetRunLogStreamsResponse
{
    public List<RunLogStreamDto> Streams { get; set; } = [];
}

/// <summary>Requests the content of one run log stream.</summary>
public class GetRunLogContentRequest
{
    public Guid RunLogStreamId { get; set; }
    /// <summary>0-indexed, inclusive start of the requested window. Null = from the start.</summary>
    public int? LineOffset { get; set; }
    /// <summary>Max lines to return starting at <see cref="LineOffset"/>. Null = everything from LineOffset to the end.</summary>
    public int? LineLimit { get; set; }
}

public class GetRunLogContentResponse
{
    public string[] Lines { get; set; } = [];
}

/// <summary>Resets runs left stuck in a running or pending state.</summary>
public class ResetStuckRunsRequest;

public class ResetStuckRunsResponse
{
    public int ResetCount { get; set; }
}

#endregion
#endregion

#region Script request/response message types

#region get-script

public class GetScriptRequest
{
    public Guid ScriptId { get; set; }
}

public class GetScriptResponse
{
    /// <summary>
    /// Nullable, so a lookup for an unknown id can return no script.
    /// </summary>
    public ScriptDto? Script { get; set; }
}

#endregion

#region get-scripts

public class GetScriptsResponse
{
    public List<ScriptSummaryDto> Scripts { get; set; } = [];
    /// <summary>
    /// As with run history, the total may exceed the number of returned summaries.
    /// </summary>
    public int TotalCount { get; set; }
}

#endregion

#region create-script / update-script

/// <summary>
/// Create shares every field with update; update adds the target id.
/// </summary>
public class CreateScriptRequest
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool AlertOnFailure { get; set; }
    public string? AlertEmailOverride { get; set; }
    public int TimeoutSeconds { get; set; } = 300;
    /// <summary>0 takes the service's DefaultLogRetentionDays.</summary>
    public int LogRetentionDays { get; set; }
    public bool DisallowConcurrentExecution { get; set; } = true;
    public PowerShellExecutionPolicy ExecutionPolicy { get; set; } = PowerShellExecutionPolicy.Bypass;
    public string? Tags { get; set; }
    public Guid? CredentialProfileId { get; set; }
    public bool AutoRestart { get; set; }
    public int RestartDelaySeconds { get; set; } = 30;
}

public class CreateScriptResponse
{
    public ScriptDto Script { get; set; } = null!;
}

public class UpdateScriptRequest : CreateScriptRequest
{
    /// <summary>
    /// The target id; every other field follows the create request.
    /// </summary>
    public Guid ScriptId { get; set; }
}

public class UpdateScriptResponse
{
    public ScriptDto Script { get; set; } = null!;
}

#endregion

#region delete-script

public class DeleteScriptRequest
{
    public Guid ScriptId { get; set; }
}

public class DeleteScriptResponse
{
    public bool Deleted { get; set; }
}

#endregion

#region run-script-now

public class RunScriptNowRequest
{
    public Guid ScriptId { get; set; }
    /// <summary>
    /// Defaults to true, so clients get PushLogLine messages unless they opt out.
    /// </summary>
    public bool StreamLogs { get; set; } = true;
}

public class RunScriptNowResponse
{
    public Guid RunId { get; set; }
    public RunStatus Status { get; set; }
}

#endregion

#region cancel-run

public class CancelRunRequest
{
    public Guid RunId { get; set; }
}

public class CancelRunResponse
{
    public bool Cancelled { get; set; }
}

#endregion

#endregion

#region Settings message types

public class GetSettingsResponse
{
    /// <summary>
    /// The full settings object is sent, including SmtpEncryptedPassword in its encrypted form.
    /// </summary>
    public AppSettings Settings { get; set; } = null!;
}

/// <summary>
/// An empty SmtpPassword keeps the stored password.
/// </summary>
public class UpdateSettingsRequest
{
    public string ScriptRootPath { get; set; } = string.Empty;
    public string LogRootPath { get; set; } = string.Empty;
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseTls { get; set; } = true;
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? AlertFromAddress { get; set; }
    public string? AlertDefaultToAddress { get; set; }
    public int DefaultLogRetentionDays { get; set; } = 90;
    public bool PurgeLogsOnStartup { get; set; } = true;
    public bool PauseAllSchedulesOnStartup { get; set; }
}

public class UpdateSettingsResponse
{
    public bool Updated { get; set; }
}

public class TestEmailConfigResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

#endregion

#region get-service-log

public class GetServiceLogRequest
{
    /// <summary>
    /// Defaults to the last 500 lines of the service log.
    /// </summary>
    public int Lines { get; set; } = 500;
}

public class GetServiceLogResponse
{
    public string[] Lines { get; set; } = [];
}

#endregion
