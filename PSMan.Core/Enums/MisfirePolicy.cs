/*
 * Choices for handling missed firings, where SetTriggerRequest defaults to FireOnceNow.
 */
namespace PSMan.Core.Enums;

public enum MisfirePolicy
{
    FireOnceNow,
    SkipMissed,
    RescheduleNextWindow
}
