/*
 * Holds the string names of IPC messages, grouped by area under dot-separated prefixes. Most are
 * requests to the service, and the Push_ names travel from the service to the UI. Every value is
 * distinct, so a receiver can map a string to exactly one command.
 */
namespace PSMan.Core.Ipc;

public static class IpcCommands
{
    // Script commands
    public const string GetScripts = "script.list";
    /// <summary>
    /// These values are const, so each one is copied into every assembly that uses it. After
    /// changing a value, the assemblies on both ends must be rebuilt, or the names stop matching.
    /// </summary>
    public const string GetScript = "script.get";
    public const string CreateScript = "script.create";
    public const string UpdateScript = "script.update";
    public const string DeleteScript = "script.delete";
    /// <summary>
    /// Running a script now sits under the script prefix, while cancelling a run uses the run
    /// prefix.
    /// </summary>
    public const string RunScriptNow = "script.run";

    // Run commands
    public const string CancelRun = "run.cancel";
    public const string GetRunHistory = "run.history";
    public const string GetRun = "run.get";
    public const string GetRunLogContent = "run.log.content";
    public const string GetRunLogStreams = "run.log.streams";

    // Trigger commands
    public const string GetTrigger = "trigger.get";
    public const string SetTrigger = "trigger.set";
    public const string DeleteTrigger = "trigger.delete";
    public const string PauseTrigger = "trigger.pause";
    public const string ResumeTrigger = "trigger.resume";
    /// <summary>
    /// The wire name is trigger.next and is not derived from the member name.
    /// </summary>
    public const string GetNextFireTimes = "trigger.next";

    // Variable commands
    public const string GetGlobalVariables = "var.global.list";
    public const string SetGlobalVariable = "var.global.set";
    public const string DeleteGlobalVariable = "var.global.delete";
    public const string GetScriptVariables = "var.script.list";
    public const string SetScriptVariable = "var.script.set";
    public const string DeleteScriptVariable = "var.script.delete";

    // Credential commands
    public const string GetCredentials = "cred.list";
    public const string GetCredential = "cred.get";
    public const string CreateCredential = "cred.create";
    public const string UpdateCredential = "cred.update";
    public const string DeleteCredential = "cred.delete";
    public const string TestCredential = "cred.test";

    // Settings commands
    public const string GetSettings = "settings.get";
    public const string UpdateSettings = "settings.update";
    public const string TestEmailConfig = "settings.email.test";

    // Maintenance commands
    public const string ResetStuckRuns = "db.reset.stuckruns";

    // Service commands
    public const string GetServiceStatus = "service.status";
    /// <summary>
    /// Scheduler status has its own prefix even though it is grouped with the service commands.
    /// </summary>
    public const string GetSchedulerStatus = "scheduler.status";
    public const string GetServiceLog = "service.log";

    // Watched log commands
    public const string GetWatchedLogFiles = "wlog.list";
    /// <summary>
    /// One name covers both adding and updating a watched log file.
    /// </summary>
    public const string SetWatchedLogFile = "wlog.set";
    public const string DeleteWatchedLogFile = "wlog.delete";
    public const string ReadWatchedLogFile = "wlog.read";

    // Push notifications (service -> UI)
    public const string Push_RunStarted = "push.run.started";
    public const string Push_RunCompleted = "push.run.completed";
    public const string Push_RunFailed = "push.run.failed";
    public const string Push_LogLine = "push.run.logline";
    public const string Push_SchedulerEvent = "push.scheduler.event";
    /// <summary>
    /// The restart notice shares the push.run prefix with the other run events.
    /// </summary>
    public const string Push_RestartScheduled = "push.run.restart";
}
