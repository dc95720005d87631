/*
 * Runs one scheduled script, found by the Guid under ScriptIdKey in the job data, and keeps
 * repeating it while the script's AutoRestart setting holds. Once the script is loaded and found
 * enabled, a banner is logged and the run goes through ScriptRunner. A failure alert is sent for
 * failed, timed-out or impersonation-failed runs when AlertOnFailure is set. Between runs the
 * script is re-read so edits take effect, the restart is pushed over the pipe server, and the wait
 * can be cut short by the scheduler's token or by the runner's restart-loop token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PSMan.Core.Enums;
using PSMan.Data.Repositories;
using PSMan.Service.Alerting;
using PSMan.Service.Execution;
using PSMan.Service.Ipc;
using Quartz;

namespace PSMan.Service.Scheduling;

/// <summary>
/// Quartz IJob that implements the full automated run pipeline:
///   trigger fires → ScriptRunner.ExecuteAsync → on failure → check AlertOnFailure → send
///
/// Each invocation creates its own DI scope so PipeServer and other scoped services
/// are properly disposed after the job completes.
/// </summary>
[DisallowConcurrentExecution]
public class ScriptJob : IJob
{
    public static readonly string ScriptIdKey = "ScriptId";

    private readonly IServiceProvider _services;
    private readonly ILogger<ScriptJob> _logger;

    public ScriptJob(IServiceProvider services, ILogger<ScriptJob> logger)
    {
        _services = services;
        _logger = logger;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        var scriptIdString = context.JobDetail.JobDataMap.GetString(ScriptIdKey);
        if (!Guid.TryParse(scriptIdString, out var scriptId))
        {
            // A missing or malformed id is logged and the job ends without running anything.
            _logger.LogError("ScriptJob fired with invalid ScriptId: {Id}", scriptIdString);
            return;
        }

        // A single scope serves every restart iteration and is disposed only when Execute returns.
        using var scope = _services.CreateScope();
        var scriptRepo   = scope.ServiceProvider.GetRequiredService<ScriptRepository>();
        var runner       = scope.ServiceProvider.GetRequiredService<ScriptRunner>();
        var alertService = scope.ServiceProvider.GetRequiredService<EmailAlertService>();
        var pipeServer   = scope.ServiceProvider.GetRequiredService<PipeServer>();

        var script = await scriptRepo.GetByIdAsync(scriptId);
        if (script is null)
        {
            _logger.LogWarning("ScriptJob: script {Id} not found — skipping", scriptId);
            return;
        }

        if (!script.IsEnabled)
        {
            _logger.LogInformation("ScriptJob: script {Name} is disabled — skipping", script.Name);
            return;
        }

        // ── Start header ──────────────────────────────────────────────────────
        {
            var startedAt = DateTime.Now;
            var offset    = TimeZoneInfo.Local.GetUtcOffset(startedAt);
            var offStr    = offset < TimeSpan.Zero ? "-" : "+";
            // The hh format prints the hour without a sign, so the sign is added separately: an
            // offset of minus five hours gives "UTC-05:00".
            var utcLabel  = $"UTC{offStr}{offset:hh\\:mm}";

            string[] lines =
            {
                $"  Script   :  {script.Name}",
                $"  Started  :  {startedAt:dd-MM-yy  HH:mm:ss}  ({utcLabel})",
                $"  Trigger  :  Scheduled",
            };

            // Every Row and Sep is sized from the longest detail line plus two, and the dotted
            // divider fills that width minus the separator's eight characters, never going below
            // zero.
            int innerW  = lines.Max(l => l.Length) + 2;
            var sep     = "*.:.:.:*";
            var divider = new string('.', Math.Max(0, innerW - sep.Length));
            var sepRow  = $" {sep} {divider} {sep}";

            static string Row (string t, int w) => $"|  {t.PadRight(w)}|";
            static string Sep (string p, int w) => p + new string('=', w + 3) + p;

            _logger.LogInformation(
                "\n{D}\n{Top}\n{H1}\n{L1}\n{Sp}\n{L2}\n{L3}\n{L4}\n{Bot}\n{D}",
                sepRow,
                Sep("+", innerW),
                Row("  >>  SCRIPT EXECUTION STARTING", innerW),
                Sep("+", innerW),
                Row("", innerW),
                Row(lines[0], innerW),
                Row(lines[1], innerW),
                Row(lines[2], innerW),
                Sep("+", innerW),
                sepRow);
        }

        // The returned token lets the runner stop this loop from outside, and the finally block
        // unregisters it however the loop ends.
        var loopToken = runner.RegisterRestartLoop(scriptId);
        try
        {
            do
            {
                var run = await runner.ExecuteAsync(script, RunTriggerSource.Scheduled, context.CancellationToken);

                if (run.Status is RunStatus.Failed or RunStatus.TimedOut or RunStatus.ImpersonationFailed
                    && script.AlertOnFailure)
                {
                    await alertService.SendFailureAlertAsync(script, run);
                }

                // ── AutoRestart handling ─────────────────────────────────────
                if (context.CancellationToken.IsCancellationRequested
                    || loopToken.IsCancellationRequested
                    || run.Status == RunStatus.Cancelled)
                    break;

                // The script is read again so that changes made during the run to IsEnabled,
                // AutoRestart or the delay are honoured.
                script = await scriptRepo.GetByIdAsync(scriptId);
                if (script is null || !script.IsEnabled || !script.AutoRestart)
                    break;

                _logger.LogInformation("AutoRestart: '{Name}' will restart in {Delay}s", script.Name, script.RestartDelaySeconds);
                await pipeServer.PushRestartScheduledAsync(run.Id, scriptId, script.RestartDelaySeconds);
                // The finished run stays mapped to its script while the delay lasts, and the
                // mapping is released in the finally block below.
                runner.PinRunMapping(run.Id, scriptId);
                try
                {
                    using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(
                        context.CancellationToken, loopToken);
                    // If either token is cancelled during the wait, the job returns at once
                    // without another run, while the outer finally still unregisters the loop.
                    await Task.Delay(TimeSpan.FromSeconds(script.RestartDelaySeconds), delayCts.Token);
                }
                catch (OperationCanceledException) { return; }
                finally { runner.UnpinRunMapping(run.Id); }

                // A second read catches changes made while waiting, so a script disabled during
                // the delay does not run again.
                script = await scriptRepo.GetByIdAsync(scriptId);
                if (script is null || !script.IsEnabled || !script.AutoRestart)
                    break;
            }
            while (!context.CancellationToken.IsCancellationRequested && !loopToken.IsCancellationRequested);
        }
        finally
        {
            runner.UnregisterRestartLoop(scriptId, loopToken);
        }
    }
}
