/*
 * Trigger kinds, where SetTriggerRequest defaults Type to Cron.
 */
namespace PSMan.Core.Enums;

public enum TriggerType
{
    Cron,
    Interval,
    OneShot,
    OnStartup
}
