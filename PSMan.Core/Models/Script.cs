/*
 * Stored script definition: file location, run limits, execution policy, optional trigger and
 * credential profile, alert and restart settings, plus its variables and run history.
 */
using System.Text.Json.Serialization;
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class Script
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;  // relative from ScriptRootPath setting
    public bool IsEnabled { get; set; } = true;

    public string LogFolderName { get; set; } = string.Empty;

    /// <summary>How long this script's run logs are kept before being purged, in days.</summary>
    public int LogRetentionDays { get; set; } = 90;

    public PowerShellExecutionPolicy ExecutionPolicy { get; set; } = PowerShellExecutionPolicy.Bypass;
    public int TimeoutSeconds { get; set; } = 300;
    public bool DisallowConcurrentExecution { get; set; } = true;

    /// <summary>
    /// A script may have no trigger; TriggerDefinition also carries ScriptId, so the link is
    /// recorded on both sides.
    /// </summary>
    public Guid? TriggerId { get; set; }
    public TriggerDefinition? Trigger { get; set; }

    public Guid? CredentialProfileId { get; set; }
    public CredentialProfile? CredentialProfile { get; set; }

    public bool AlertOnFailure { get; set; }
    public string? AlertEmailOverride { get; set; }

    public bool AutoRestart { get; set; }
    public int RestartDelaySeconds { get; set; } = 30;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Free-form labels used to group related scripts.</summary>
    public string? Tags { get; set; }

    /// <summary>
    /// Both collections start empty, so a new Script never has null Variables or Runs.
    /// </summary>
    public ICollection<ScriptVariable> Variables { get; set; } = new List<ScriptVariable>();
    public ICollection<ScriptRun> Runs { get; set; } = new List<ScriptRun>();
}
