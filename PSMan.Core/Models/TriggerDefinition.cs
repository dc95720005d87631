using System.Text.Json.Serialization;
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class TriggerDefinition
{
    public Guid Id { get; set; }
    public Guid ScriptId { get; set; }
    /// <summary>
    /// Excluded from JSON because ScriptDto embeds this trigger and would loop back to the script.
    /// </summary>
    [JsonIgnore]
    public Script Script { get; set; } = null!;

    public TriggerType Type { get; set; }

    /// <summary>Cron expression for cron triggers.</summary>
    public string? CronExpression { get; set; }

    /// <summary>For interval or intraday-repeat triggers.</summary>
    public int? IntervalSeconds { get; set; }

    /// <summary>For one-time triggers.</summary>
    public DateTime? RunAt { get; set; }

    // Intraday time window.

    /// <summary>Window open time.</summary>
    public TimeSpan? StartTimeOfDay { get; set; }
    /// <summary>Window close time.</summary>
    public TimeSpan? EndTimeOfDay { get; set; }

    // Validity window — null means "no limit" for either bound.
    public DateTime? ValidFrom { get; set; }
    /// <summary>
    /// Either bound may be null; when both are null the trigger is always valid.
    /// </summary>
    public DateTime? ValidUntil { get; set; }

    /// <summary>Which days of the week are active — one bit per day (<see cref="DaysOfWeekFlags"/>).</summary>
    public DaysOfWeekFlags ActiveDays { get; set; } = DaysOfWeekFlags.All;

    public bool IsEnabled { get; set; } = true;
    public MisfirePolicy MisfirePolicy { get; set; }
}
