using System.Text.Json.Serialization;
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class ScriptRun
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    /// <summary>
    /// Navigation back to the script is excluded from JSON to avoid a reference cycle.
    /// </summary>
    [JsonIgnore]
    public Script Script { get; set; } = null!;

    public RunTriggerSource TriggerSource { get; set; }
    /// <summary>
    /// Runs stuck in a running or pending status are what ResetStuckRuns clears.
    /// </summary>
    public RunStatus Status { get; set; }

    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>Populated when the process started; null for runs that never started a process.</summary>
    public int? ExitCode { get; set; }

    /// <summary>Windows identity the script ran as.</summary>
    public string? RunAsUser { get; set; }

    /// <summary>True if running under the configured credential succeeded.</summary>
    public bool ImpersonationSucceeded { get; set; }

    /// <summary>Populated for failed runs.</summary>
    public string? ErrorSummary { get; set; }

    /// <summary>True if an alert email was actually delivered for this run.</summary>
    public bool AlertSent { get; set; }

    /// <summary>Peak memory the script's process tree reached during this run.</summary>
    public long PeakWorkingSetBytes { get; set; }

    /// <summary>Relative path under the service log root.</summary>
    public string LogFolder { get; set; } = string.Empty;

    /// <summary>
    /// Holds one entry per stream file written for this run.
    /// </summary>
    public ICollection<RunLogStream> LogStreams { get; set; } = new List<RunLogStream>();
}
