/*
 * What started a run: Scheduled, Manual or OnStartup.
 */
namespace PSMan.Core.Enums;

public enum RunTriggerSource
{
    Scheduled,
    Manual,
    OnStartup
}
