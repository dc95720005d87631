/*
 * Kinds of audited events: script changes and runs, credential changes, alerts, schedule changes,
 * service start and stop, and settings changes.
 */
namespace PSMan.Core.Enums;

public enum AuditEventType
{
    ScriptCreated,
    ScriptUpdated,
    ScriptDeleted,
    ScriptRunStarted,
    ScriptRunCompleted,
    ScriptRunFailed,
    CredentialCreated,
    CredentialUpdated,
    CredentialDeleted,
    AlertSent,
    ScheduleChanged,
    ServiceStarted,
    ServiceStopped,
    SettingsChanged
}
