/*
 * Wraps a Quartz scheduler that runs each script as one job with at most one trigger. The job and
 * the trigger are both keyed by the script Id in the group "scripts". StartAsync must run first:
 * until it does, the scheduler field stays null and every other method returns early, returns 0 or
 * returns an empty list. ScheduleScriptAsync always deletes the existing job before building a new
 * one, so calling it again after an edit replaces the old schedule. BuildTrigger turns the stored
 * trigger settings into a Quartz trigger. Scripts are read through a short-lived scope because the
 * repositories are scoped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PSMan.Core.Enums;
using PSMan.Core.Models;
using PSMan.Data.Repositories;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;

namespace PSMan.Service.Scheduling;

public class SchedulerService
{
    private readonly ILogger<SchedulerService> _logger;
    private readonly IServiceScopeFactory      _scopeFactory;
    /// <summary>
    /// Null until StartAsync assigns it; the null checks in the other methods depend on this.
    /// </summary>
    private IScheduler? _scheduler;

    public SchedulerService(ILogger<SchedulerService> logger, IServiceScopeFactory scopeFactory)
    {
        _logger      = logger;
        _scopeFactory = scopeFactory;
    }

    public async Task StartAsync(AppSettings settings, CancellationToken ct)
    {
        var factory = new StdSchedulerFactory();
        _scheduler  = await factory.GetScheduler(ct);
        // The job factory receives the scope factory, so Quartz creates ScriptJob instances
        // through the container instead of by direct construction.
        _scheduler.JobFactory = new ServiceProviderJobFactory(_scopeFactory);

        // The scheduler starts even when schedules are paused, so later calls to
        // ScheduleScriptAsync can still add jobs to it.
        await _scheduler.Start(ct);

        if (settings.PauseAllSchedulesOnStartup)
        {
            _logger.LogInformation("PauseAllSchedulesOnStartup is set — no triggers registered");
            return;
        }

        // Register all enabled scripts
        List<Script> scripts;
        // The script list is fully loaded before the scope is disposed, so the loop below never
        // touches a disposed context.
        using (var scope = _scopeFactory.CreateScope())
        {
            var repo = scope.ServiceProvider.GetRequiredService<ScriptRepository>();
            scripts  = await repo.GetAllAsync();
        }

        int scheduled = 0;
        foreach (var script in scripts)
        {
            if (!script.IsEnabled) continue;

            var trigger = script.Trigger;
            // The property pattern skips a script whose trigger is null as well as one whose
            // trigger is disabled.
            if (trigger is not { IsEnabled: true }) continue;

            await ScheduleScriptAsync(script);
            scheduled++;
        }

        _logger.LogInformation("Scheduler started — {Count} script(s) scheduled", scheduled);
    }

    public async Task StopAsync()
    {
        if (_scheduler is not null)
            await _scheduler.Shutdown(waitForJobsToComplete: true);
    }

    public async Task ScheduleScriptAsync(Script script)
    {
        if (_scheduler is null) return;

        // Remove existing schedule if any
        await UnscheduleScriptAsync(script.Id);

        // The job was removed first, so disabling a script and calling this method clears its
        // schedule and adds nothing back.
        if (!script.IsEnabled || script.Trigger is null || !script.Trigger.IsEnabled)
            return;

        // BuildTrigger uses the same Id string for the trigger key, and GetNextFireTimesAsync
        // relies on that to find the trigger.
        var jobKey = new JobKey(script.Id.ToString(), "scripts");

        // The job carries only the script Id.
        var jobDataMap = new JobDataMap
        {
            { ScriptJob.ScriptIdKey, script.Id.ToString() }
        };

        // A durable job stays stored after its trigger finishes, for example once a one-shot
        // trigger has fired.
        var jobDetail = JobBuilder.Create<ScriptJob>()
            .WithIdentity(jobKey)
            .UsingJobData(jobDataMap)
            .StoreDurably()
            .Build();

        var quartzTrigger = BuildTrigger(script);
        if (quartzTrigger is null)
        {
            _logger.LogWarning("Could not build trigger for script {Name} — not scheduled", script.Name);
            return;
        }

        await _scheduler.ScheduleJob(jobDetail, quartzTrigger);
        _logger.LogInformation("Scheduled: {Name}", script.Name);
    }

    public async Task UnscheduleScriptAsync(Guid scriptId)
    {
        if (_scheduler is null) return;
        var jobKey = new JobKey(scriptId.ToString(), "scripts");
        // Deleting a job also removes its triggers, so nothing is left behind for this Id.
        if (await _scheduler.CheckExists(jobKey))
            await _scheduler.DeleteJob(jobKey);
    }

    public async Task PauseTriggerAsync(Guid scriptId)
    {
        if (_scheduler is null) return;
        await _scheduler.PauseJob(new JobKey(scriptId.ToString(), "scripts"));
    }

    public async Task ResumeTriggerAsync(Guid scriptId)
    {
        if (_scheduler is null) return;
        await _scheduler.ResumeJob(new JobKey(scriptId.ToString(), "scripts"));
    }

    public async Task<int> GetScheduledJobCountAsync()
    {
        if (_scheduler is null) return 0;
        // Counts the jobs in the "scripts" group, one per scheduled script.
        return (await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("scripts"))).Count;
    }

    public async Task<List<DateTime>> GetNextFireTimesAsync(Guid scriptId, int count)
    {
        var result = new List<DateTime>();
        if (_scheduler is null) return result;

        var trigger = await _scheduler.GetTrigger(new TriggerKey(scriptId.ToString(), "scripts"));
        if (trigger is null) return result;

        var next = trigger.GetNextFireTimeUtc();
        // Walks forward from the next fire time; with count 3 and an interval of 60 s it returns
        // three UTC times 60 s apart, and a one-shot trigger yields at most one entry.
        for (int i = 0; i < count && next.HasValue; i++)
        {
            result.Add(next.Value.UtcDateTime);
            next = trigger.GetFireTimeAfter(next);
        }
        return result;
    }

    // ── Trigger builder ───────────────────────────────────────────────────────

    private static ITrigger? BuildTrigger(Script script)
    {
        if (script.Trigger is null) return null;

        var t     = script.Trigger;
        var key   = new TriggerKey(script.Id.ToString(), "scripts");
        var build = TriggerBuilder.Create().WithIdentity(key);

        // These calls bound the trigger's active window; the OneShot branch calls StartAt later,
        // so RunAt replaces any ValidFrom value.
        if (t.ValidFrom.HasValue)  build = build.StartAt(t.ValidFrom.Value);
        if (t.ValidUntil.HasValue) build = build.EndAt(t.ValidUntil.Value);

        // A Cron trigger with no expression, an Interval trigger with no seconds, a OneShot
        // trigger with no RunAt, or an unknown type yields null, and ScheduleScriptAsync then logs
        // a warning; OnStartup fires once right away each time it is scheduled.
        return t.Type switch
        {
            TriggerType.Cron when !string.IsNullOrEmpty(t.CronExpression) =>
                build.WithCronSchedule(t.CronExpression, c =>
                {
                    // The switch result is discarded and only its effect on the builder matters;
                    // any policy not listed falls back to fire-and-proceed, the same as
                    // FireOnceNow.
                    _ = t.MisfirePolicy switch
                    {
                        MisfirePolicy.FireOnceNow    => c.WithMisfireHandlingInstructionFireAndProceed(),
                        MisfirePolicy.SkipMissed     => c.WithMisfireHandlingInstructionDoNothing(),
                        _                            => c.WithMisfireHandlingInstructionFireAndProceed()
                    };
                })
                    .Build(),

            TriggerType.Interval when t.IntervalSeconds.HasValue =>
                build.WithSimpleSchedule(s =>
                    s.WithIntervalInSeconds(t.IntervalSeconds.Value).RepeatForever())
                    .Build(),

            TriggerType.OneShot when t.RunAt.HasValue =>
                build.StartAt(t.RunAt.Value)
                    .WithSimpleSchedule(s => s.WithRepeatCount(0))
                    .Build(),

            TriggerType.OnStartup =>
                build.StartNow()
                    .WithSimpleSchedule(s => s.WithRepeatCount(0))
                    .Build(),

            _ => null
        };
    }
}
