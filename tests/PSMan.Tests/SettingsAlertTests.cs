/*
 * Checks the SMTP settings and e-mail alerts against a local netDumbster SMTP server that listens
 * on the loopback address at a random port. SaveSmtpAsync reads the current settings and writes
 * them back with only the SMTP and alert fields changed. The tests cover storing the encrypted
 * password, sending a test e-mail with and without a host, and failure alerts for scheduled runs
 * that do or do not ask for them. xUnit makes a new instance, and so a new SMTP server, for each
 * test, so the received mail counts only that test's messages.
 */
using System.Net;
using netDumbster.smtp;
using PSMan.Core.Crypto;
using PSMan.Core.Enums;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using Xunit;

namespace PSMan.Tests;

[Collection("Service")]
public sealed class SettingsAlertTests(ServiceFixture service) : IDisposable
{
    private readonly SimpleSmtpServer _smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

    public void Dispose() => _smtp.Dispose();

    /// <summary>The stored settings with SMTP pointed at the local server, or at none.</summary>
    private async Task<UpdateSettingsRequest> SaveSmtpAsync(string? host, string? password = null)
    {
        var s = (await service.Send<GetSettingsResponse>(IpcCommands.GetSettings)).Settings;
        // Root paths, retention and purge settings are copied from what is stored, so saving
        // changes only the mail fields.
        var request = new UpdateSettingsRequest
        {
            ScriptRootPath = s.ScriptRootPath, LogRootPath = s.LogRootPath, SmtpHost = host,
            SmtpPort = _smtp.Configuration.Port, SmtpUseTls = false, SmtpPassword = password,
            AlertFromAddress = "psman@test.local", AlertDefaultToAddress = "ops@test.local",
            DefaultLogRetentionDays = s.DefaultLogRetentionDays, PurgeLogsOnStartup = s.PurgeLogsOnStartup
        };
        Assert.True((await service.Send<UpdateSettingsResponse>(IpcCommands.UpdateSettings, request)).Updated);
        return request;
    }

    [Fact]
    public async Task Settings_AreSavedAndReadBack_WithThePasswordEncryptedAndKeptWhenLeftEmpty()
    {
        var saved = await SaveSmtpAsync("127.0.0.1", password: "smtp-pw");
        var first = (await service.Send<GetSettingsResponse>(IpcCommands.GetSettings)).Settings;

        Assert.Equal((saved.SmtpHost, saved.SmtpPort, false, "ops@test.local"),
            (first.SmtpHost, first.SmtpPort, first.SmtpUseTls, first.AlertDefaultToAddress));
        // The stored password comes back encrypted and is read by decrypting it with the same
        // DPAPI helper.
        Assert.Equal("smtp-pw", DpapiEncryptor.Decrypt(first.SmtpEncryptedPassword!));

        // An empty password on save keeps the stored encrypted value instead of clearing it.
        await SaveSmtpAsync("127.0.0.1", password: "");
        var second = (await service.Send<GetSettingsResponse>(IpcCommands.GetSettings)).Settings;
        Assert.Equal(first.SmtpEncryptedPassword, second.SmtpEncryptedPassword);
    }

    [Fact]
    public async Task TestEmail_ArrivesAtTheServer_OrAnswersThatSmtpIsNotConfigured()
    {
        await SaveSmtpAsync(null);
        // The command itself succeeds, and the missing host is reported inside the response
        // payload.
        var missing = await service.Send<TestEmailConfigResponse>(IpcCommands.TestEmailConfig);
        Assert.Equal((false, "SMTP host is not configured."), (missing.Success, missing.ErrorMessage));

        await SaveSmtpAsync("127.0.0.1");
        var sent = await service.Send<TestEmailConfigResponse>(IpcCommands.TestEmailConfig);

        Assert.True(sent.Success, sent.ErrorMessage);
        Assert.Contains("[PSMan] Test Email", Assert.Single(_smtp.ReceivedEmail).Data);
    }

    private async Task<Guid> ScheduleFailingRunAsync(string name, bool alert)
    {
        // The script writes an error, so the run fails, and the configure callback sets its
        // AlertOnFailure flag.
        var script = await service.CreateScriptAsync(name, "Write-Error 'boom-failure'", r => r.AlertOnFailure = alert);
        await service.Send<SetTriggerResponse>(IpcCommands.SetTrigger, new SetTriggerRequest
        {
            ScriptId = script.Id, Type = TriggerType.OneShot, RunAt = DateTime.UtcNow.AddSeconds(1)
        });
        // A one-shot trigger one second ahead produces exactly one history entry, which is the run
        // returned.
        await ServiceFixture.Eventually(async () => (await service.HistoryAsync(script.Id)).Count == 1);
        return (await service.HistoryAsync(script.Id))[0].Id;
    }

    [Fact]
    public async Task FailedScheduledRun_AlertsOnlyWhenTheScriptAsksForIt()
    {
        await SaveSmtpAsync("127.0.0.1");
        var name  = ServiceFixture.Unique("Alerting");
        var runId = await ScheduleFailingRunAsync(name, alert: true);

        // Polls until the finished run is marked as having sent its alert, because the run can be
        // complete before that flag is set.
        await ServiceFixture.Eventually(async () => (await service.WaitForRunAsync(runId)).AlertSent);
        var mail = Assert.Single(_smtp.ReceivedEmail).Data;
        Assert.Contains($"[PSMan] Script Failed: {name}", mail);
        // The mail carries the script's name in the subject text and the error it wrote.
        Assert.Contains("boom-failure", mail);

        var quietRun = await ScheduleFailingRunAsync(ServiceFixture.Unique("Quiet"), alert: false);
        var quiet    = await service.WaitForRunAsync(quietRun);
        // The extra second gives a late alert time to arrive before the single-mail check.
        await Task.Delay(1000);
        Assert.Equal((RunStatus.Failed, false), (quiet.Status, quiet.AlertSent));
        Assert.Single(_smtp.ReceivedEmail);
    }
}
