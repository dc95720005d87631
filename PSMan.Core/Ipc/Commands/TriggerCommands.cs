/*
 * Request and response DTOs for a script's trigger, covering read, set, delete, pause, resume and
 * a preview of upcoming fire times. Every request is keyed by ScriptId.
 */
using System;
using PSMan.Core.Enums;
using PSMan.Core.Models;

namespace PSMan.Core.Ipc.Commands;

public class GetTriggerRequest
{
    public Guid ScriptId { get; set; }
}

public class GetTriggerResponse
{
    public TriggerDefinition? Trigger { get; set; }
}

public class SetTriggerRequest
{
    public Guid ScriptId { get; set; }
    /// <summary>
    /// A request that sets only ScriptId and CronExpression gets these defaults: the Cron type, all
    /// ActiveDays, FireOnceNow on misfire, and enabled.
    /// </summary>
    public TriggerType Type { get; set; } = TriggerType.Cron;
    public string? CronExpression { get; set; }
    public int? IntervalSeconds { get; set; }
    public DateTime? RunAt { get; set; }
    public TimeSpan? StartTimeOfDay { get; set; }
    public TimeSpan? EndTimeOfDay { get; set; }
    public DaysOfWeekFlags ActiveDays { get; set; } = DaysOfWeekFlags.All;
    public MisfirePolicy MisfirePolicy { get; set; } = MisfirePolicy.FireOnceNow;
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public bool IsEnabled { get; set; } = true;
}

public class SetTriggerResponse
{
    public TriggerDefinition? Trigger { get; set; }
}

public class DeleteTriggerRequest
{
    public Guid ScriptId { get; set; }
}

public class DeleteTriggerResponse
{
    public bool Deleted { get; set; }
}

public class PauseTriggerRequest
{
    public Guid ScriptId { get; set; }
}

public class ResumeTriggerRequest
{
    public Guid ScriptId { get; set; }
}

/// <summary>
/// Pause and resume share this response, and Success reports the outcome of either one.
/// </summary>
public class PauseResumeTriggerResponse
{
    public bool Success { get; set; }
}

public class GetNextFireTimesRequest
{
    public Guid ScriptId { get; set; }
    /// <summary>
    /// Defaults to 5 upcoming times when the client omits Count.
    /// </summary>
    public int Count { get; set; } = 5;
}

public class GetNextFireTimesResponse
{
    public System.Collections.Generic.List<DateTime> FireTimes { get; set; } = new();
}
