/*
 * States of a script run, from Pending through ImpersonationFailed.
 */
namespace PSMan.Core.Enums;

public enum RunStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    TimedOut,
    Cancelled,
    ImpersonationFailed
}
