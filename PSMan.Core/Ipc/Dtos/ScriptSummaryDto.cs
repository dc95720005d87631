/*
 * One row of a get-scripts listing: identity, enabled and auto-restart flags, last run status and
 * time, next scheduled time, and tags.
 */
using PSMan.Core.Enums;

namespace PSMan.Core.Ipc.Dtos;

public class ScriptSummaryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool AutoRestart { get; set; }
    public RunStatus? LastRunStatus { get; set; }
    public DateTime? LastRunAt { get; set; }
    public DateTime? NextScheduledAt { get; set; }
    public string? Tags { get; set; }
}
