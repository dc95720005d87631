/*
 * Script as sent to clients: the stored script's settings, its credential profile's id and name
 * side by side, its trigger, and an optional summary of its latest run.
 */
using PSMan.Core.Models;
using PSMan.Core.Enums;

namespace PSMan.Core.Ipc.Dtos;

public class ScriptDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool AlertOnFailure { get; set; }
    public string? AlertEmailOverride { get; set; }
    public int TimeoutSeconds { get; set; }
    public int LogRetentionDays { get; set; }
    public bool DisallowConcurrentExecution { get; set; }
    public PowerShellExecutionPolicy ExecutionPolicy { get; set; }
    public Guid? CredentialProfileId { get; set; }
    public string? CredentialProfileName { get; set; }
    /// <summary>
    /// Non-null by declaration but null (null!) until assigned.
    /// </summary>
    public TriggerDefinition Trigger { get; set; } = null!;
    public ScriptRunSummaryDto? LastRun { get; set; }
    public bool AutoRestart { get; set; }
    /// <summary>
    /// Defaults to 30, matching Script and CreateScriptRequest.
    /// </summary>
    public int RestartDelaySeconds { get; set; } = 30;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? Tags { get; set; }
}
