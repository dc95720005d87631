/*
 * Sends failure-alert and test emails over SMTP, reading mail settings fresh from a
 * SettingsRepository on every call. SendFailureAlertAsync skips runs already flagged as alerted,
 * chooses a recipient, builds a plain-text message with BuildMessage and passes it to SendAsync,
 * which opens one connection per message. Only after the send returns does it set AlertSent, save
 * the run and write an audit entry, so a failed send leaves AlertSent false. TestAsync shares the
 * send path but returns errors to its caller instead of logging them.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PSMan.Core.Crypto;
using PSMan.Data.Repositories;
using MailKit.Net.Smtp;
using MimeKit;

namespace PSMan.Service.Alerting;

/// <summary>
/// Sends failure alert emails via SMTP using MailKit.
/// </summary>
public class EmailAlertService
{
    private readonly ILogger<EmailAlertService> _logger;
    /// <summary>
    /// Repositories are never held as fields; each call resolves them from its own scope, which is
    /// disposed when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public EmailAlertService(ILogger<EmailAlertService> logger, IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    public async Task SendFailureAlertAsync(Core.Models.Script script, Core.Models.ScriptRun run)
    {
        // Stops a run that already produced an alert from producing a second one.
        if (run.AlertSent) return;

        using var scope = _scopeFactory.CreateScope();
        var settingsRepo = scope.ServiceProvider.GetRequiredService<SettingsRepository>();
        var auditRepo = scope.ServiceProvider.GetRequiredService<AuditRepository>();

        var settings = await settingsRepo.GetAsync();

        // Returning here leaves AlertSent false, so the run can still be alerted once SMTP is
        // configured.
        if (string.IsNullOrWhiteSpace(settings.SmtpHost))
        {
            _logger.LogWarning("Alert requested for {Name} but SMTP is not configured", script.Name);
            return;
        }

        // A per-script override replaces the default; an empty or blank override falls back to it.
        var toAddress = string.IsNullOrWhiteSpace(script.AlertEmailOverride)
            ? settings.AlertDefaultToAddress
            : script.AlertEmailOverride;

        if (string.IsNullOrWhiteSpace(toAddress))
        {
            _logger.LogWarning("No alert email address configured for {Name}", script.Name);
            return;
        }

        // Errors from building, sending, saving or auditing are logged and swallowed, so callers
        // never see an alert failure.
        try
        {
            var message = BuildMessage(settings, script, run, toAddress);
            await SendAsync(settings, message);
            run.AlertSent = true;
            await scope.ServiceProvider.GetRequiredService<RunRepository>().UpdateAsync(run);
            _logger.LogInformation("Failure alert sent for {Name} to {Email}", script.Name, toAddress);

            await auditRepo.LogAsync(Core.Enums.AuditEventType.AlertSent, "Script", script.Id,
                $"Alert sent to {toAddress} for run {run.Id}", initiatedBy: "Service");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send alert email for {Name}", script.Name);
        }
    }

    public async Task<(bool Success, string? Error)> TestAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<SettingsRepository>().GetAsync();

        if (string.IsNullOrWhiteSpace(settings.SmtpHost))
            return (false, "SMTP host is not configured.");

        try
        {
            var msg = new MimeMessage();
            msg.From.Add(MailboxAddress.Parse(settings.AlertFromAddress ?? "psman@localhost"));
            // Falls back to the sender address, then the local default, so a test can be sent with
            // only the From address set.
            msg.To.Add(MailboxAddress.Parse(settings.AlertDefaultToAddress ?? settings.AlertFromAddress ?? "psman@localhost"));
            msg.Subject = "[PSMan] Test Email";
            msg.Body = new TextPart("plain") { Text = "This is a test email from PSMan." };
            await SendAsync(settings, msg);
            return (true, null);
        }
        catch (Exception ex)
        {
            // Only the exception message is returned, for display; nothing is logged here.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// A run with no CompletedAt shows a duration of "unknown", and a missing Status or RunAsUser
    /// falls back to placeholder text.
    /// </summary>
    private static MimeMessage BuildMessage(Core.Models.AppSettings s, Core.Models.Script script,
        Core.Models.ScriptRun run, string to)
    {
        var msg = new MimeMessage();
        msg.From.Add(MailboxAddress.Parse(s.AlertFromAddress ?? "psman@localhost"));
        msg.To.Add(MailboxAddress.Parse(to));
        msg.Subject = $"[PSMan] Script Failed: {script.Name}";

        // Whole hours are counted past 24: a run of 25h 3m shows as 25:03:00.
        var duration = run.CompletedAt.HasValue ? FormatDuration(run.CompletedAt.Value - run.StartedAt) : "unknown";
        msg.Body = new TextPart("plain")
        {
            Text =
                $"PSMan Script Failure Alert\r\n\r\n" +
                $"Script:     {script.Name}\r\nStatus:     {run.Status}\r\n" +
                $"Started:    {run.StartedAt:yyyy-MM-dd HH:mm:ss} UTC\r\nDuration:   {duration}\r\n" +
                $"Run As:     {run.RunAsUser ?? "(service account)"}\r\nTrigger:    {run.TriggerSource}\r\n\r\n" +
                $"Error Summary:\r\n{run.ErrorSummary ?? "(no error captured)"}\r\n\r\nLog Folder: {run.LogFolder}"
        };
        return msg;
    }

    /// <summary>
    /// Hours are padded to at least two digits, so 1h 5m 2s gives 01:05:02; fractions of a second
    /// are dropped.
    /// </summary>
    private static string FormatDuration(TimeSpan d) => $"{(int)d.TotalHours:00}:{d:mm\\:ss}";

    private static async Task SendAsync(Core.Models.AppSettings s, MimeMessage message)
    {
        using var client = new SmtpClient();
        // StartTls upgrades a plain connection after connecting; with SmtpUseTls off, mail is sent
        // unencrypted.
        var secure = s.SmtpUseTls
            ? MailKit.Security.SecureSocketOptions.StartTls
            : MailKit.Security.SecureSocketOptions.None;

        // Both callers return early on a blank SmtpHost, which is what the null-forgiving operator
        // relies on.
        await client.ConnectAsync(s.SmtpHost!, s.SmtpPort, secure);

        // Authenticates only when both username and stored password are non-empty; otherwise mail
        // is sent without logging in, and the password is decrypted just before use.
        if (!string.IsNullOrEmpty(s.SmtpUsername) && !string.IsNullOrEmpty(s.SmtpEncryptedPassword))
        {
            var password = DpapiEncryptor.Decrypt(s.SmtpEncryptedPassword);
            await client.AuthenticateAsync(s.SmtpUsername, password);
        }

        await client.SendAsync(message);
        // Passing true sends QUIT so the server ends the session cleanly before the socket closes.
        await client.DisconnectAsync(true);
    }
}
