/*
 * Hosted service that drives the service's lifetime. On start it writes a ServiceStarted audit
 * entry and reads settings in a short scope. It then starts the scheduler and the pipe server with
 * the configured pipe name, and waits on an infinite delay until the stopping token is cancelled.
 * On stop it shuts the scheduler down first, waiting for running jobs, then writes a
 * ServiceStopped audit entry and lets the base class cancel ExecuteAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PSMan.Core.Enums;
using PSMan.Core.Models;
using PSMan.Data.Repositories;
using PSMan.Service.Ipc;
using PSMan.Service.Scheduling;

namespace PSMan.Service;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker>      _logger;
    private readonly SchedulerService      _scheduler;
    private readonly PipeServer            _pipeServer;
    private readonly IServiceScopeFactory  _scopeFactory;

    public Worker(
        ILogger<Worker>     logger,
        SchedulerService    scheduler,
        PipeServer          pipeServer,
        IServiceScopeFactory scopeFactory)
    {
        _logger       = logger;
        _scheduler    = scheduler;
        _pipeServer   = pipeServer;
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("PSMan service starting");

        // Audit: service started
        AppSettings settings;
        // The scope lives only for the audit write and the settings read, so no DbContext stays
        // open during the long wait below.
        using (var scope = _scopeFactory.CreateScope())
        {
            var audit = scope.ServiceProvider.GetRequiredService<AuditRepository>();
            var settingsRepo = scope.ServiceProvider.GetRequiredService<SettingsRepository>();
            await audit.LogAsync(AuditEventType.ServiceStarted, null, null, "Service started", null, "Service");
            settings = await settingsRepo.GetAsync();
        }

        // Start scheduler
        await _scheduler.StartAsync(settings, stoppingToken);

        // Start IPC pipe server
        _pipeServer.RunAsync(settings.PipeName, stoppingToken);

        _logger.LogInformation("PSMan service ready on pipe '{Pipe}'", settings.PipeName);

        // Keep alive until cancellation
        await Task.Delay(Timeout.Infinite, stoppingToken);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("PSMan service stopping");
        // Quartz waits for running jobs to finish before the stop is audited.
        await _scheduler.StopAsync();

        using var scope = _scopeFactory.CreateScope();
        var audit = scope.ServiceProvider.GetRequiredService<AuditRepository>();
        await audit.LogAsync(AuditEventType.ServiceStopped, null, null, "Service stopped", null, "Service");

        // The base call cancels the stopping token, which ends the infinite delay in ExecuteAsync.
        await base.StopAsync(cancellationToken);
    }
}
