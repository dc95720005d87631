namespace PSMan.Core.Models;

/// <summary>
/// Id defaults to 1, so the settings are kept as a single record.
/// </summary>
public class AppSettings
{
    public int Id { get; set; } = 1;
    public string ScriptRootPath { get; set; } = string.Empty;
    public string LogRootPath { get; set; } = string.Empty;

    // SMTP
    public string? SmtpHost { get; set; }
    /// <summary>
    /// Port 587 pairs with SmtpUseTls being true by default.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseTls { get; set; } = true;
    public string? SmtpUsername { get; set; }

    /// <summary>Encrypted at-rest using DPAPI — never stored in plaintext.</summary>
    public string? SmtpEncryptedPassword { get; set; }

    public string? AlertFromAddress { get; set; }
    public string? AlertDefaultToAddress { get; set; }

    // Service
    public string PipeName { get; set; } = "PSManPipe";

    /// <summary>Default log retention for a script's run logs, in days.</summary>
    public int DefaultLogRetentionDays { get; set; } = 90;

    /// <summary>Delete expired logs once, at service startup.</summary>
    public bool PurgeLogsOnStartup { get; set; } = true;

    /// <summary>When true, the service starts with schedule evaluation paused.</summary>
    public bool PauseAllSchedulesOnStartup { get; set; }

    /// <summary>
    /// Display name is separate from PipeName; clients connect by PipeName only.
    /// </summary>
    public string ServiceDisplayName { get; set; } = "PSMan Script Scheduler";
}
