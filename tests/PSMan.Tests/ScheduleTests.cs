/*
 * Exercises the service's trigger commands end to end through the pipe, using the shared service
 * fixture. Small helpers wrap the set, get and next-fire-time commands and count a script's runs
 * whose trigger source is Scheduled. The tests cover a cron trigger that is stored, listed and
 * deleted, a rejected cron expression that leaves the earlier trigger in place, an empty cron
 * expression, interval firing with pause and resume, and a one-shot trigger. Each test makes its
 * own uniquely named script, so leftovers in the persistent database from earlier runs do not
 * affect the counts.
 */
using PSMan.Core.Enums;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Models;
using Xunit;

namespace PSMan.Tests;

[Collection("Service")]
public class ScheduleTests(ServiceFixture service)
{
    private Task<SetTriggerResponse> SetTrigger(SetTriggerRequest request) =>
        service.Send<SetTriggerResponse>(IpcCommands.SetTrigger, request);

    private async Task<TriggerDefinition?> TriggerAsync(Guid scriptId) =>
        (await service.Send<GetTriggerResponse>(IpcCommands.GetTrigger, new GetTriggerRequest { ScriptId = scriptId })).Trigger;

    private async Task<List<DateTime>> NextAsync(Guid scriptId, int count = 1) =>
        (await service.Send<GetNextFireTimesResponse>(IpcCommands.GetNextFireTimes,
            new GetNextFireTimesRequest { ScriptId = scriptId, Count = count })).FireTimes;

    /// <summary>
    /// Counts only runs started by the scheduler, so manual runs of the same script would not be
    /// counted.
    /// </summary>
    private async Task<int> ScheduledRunsAsync(Guid scriptId) =>
        (await service.HistoryAsync(scriptId)).Count(r => r.TriggerSource == RunTriggerSource.Scheduled);

    [Fact]
    public async Task CronTrigger_IsStored_Scheduled_AndDeleted()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Cron"), "'x'");

        var set = await SetTrigger(new SetTriggerRequest { ScriptId = script.Id, CronExpression = "0 0 8 * * ?" });

        // The response echoes the stored trigger, and its type comes back as Cron although the
        // request sets only the expression.
        Assert.Equal((TriggerType.Cron, "0 0 8 * * ?"), (set.Trigger!.Type, set.Trigger.CronExpression));
        var next = await NextAsync(script.Id, 3);
        Assert.Equal(3, next.Count);
        // Subtracting the local date from the local time leaves the time of day, so each of the
        // three fire times must be exactly 08:00:00 local.
        Assert.All(next, t => Assert.Equal(TimeSpan.Zero, (t.ToLocalTime() - t.ToLocalTime().Date) - TimeSpan.FromHours(8)));
        Assert.Equal(TimeSpan.FromDays(1), next[1] - next[0]);
        var listed = (await service.Send<GetScriptsResponse>(IpcCommands.GetScripts)).Scripts.Single(s => s.Id == script.Id);
        // The script list reports the same next fire time that the schedule query returns first.
        Assert.Equal(next[0], listed.NextScheduledAt);
        // Only a lower bound is checked, because other scripts left in the shared service may have
        // jobs of their own.
        Assert.True((await service.Send<ServiceStatusResponse>(IpcCommands.GetServiceStatus)).ScheduledJobCount >= 1);

        var deleted = await service.Send<DeleteTriggerResponse>(IpcCommands.DeleteTrigger, new DeleteTriggerRequest { ScriptId = script.Id });

        Assert.True(deleted.Deleted);
        Assert.Null(await TriggerAsync(script.Id));
        Assert.Empty(await NextAsync(script.Id));
    }

    [Fact]
    public async Task CronTrigger_ThatQuartzRefuses_FailsAndKeepsTheTriggerBefore()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Cron Bad"), "'x'");
        await SetTrigger(new SetTriggerRequest { ScriptId = script.Id, CronExpression = "0 0 8 * * ?" });

        // SendRawAsync is used here because the fixture's Send would fail the test on an
        // unsuccessful response.
        var refused = await service.Pipe.SendRawAsync(IpcCommands.SetTrigger,
            new SetTriggerRequest { ScriptId = script.Id, CronExpression = "every tuesday" });

        Assert.False(refused.Success);
        Assert.Contains("Illegal characters", refused.ErrorMessage);
        var kept = await TriggerAsync(script.Id);
        // The failed update does not replace the trigger that was set before it.
        Assert.Equal("0 0 8 * * ?", kept!.CronExpression);
    }

    [Fact]
    public async Task CronTrigger_WithAnEmptyExpression_IsStoredButNotScheduled()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Cron Empty"), "'x'");

        await SetTrigger(new SetTriggerRequest { ScriptId = script.Id, CronExpression = "" });

        Assert.NotNull(await TriggerAsync(script.Id));
        // An empty expression is kept as a trigger but gives no fire times.
        Assert.Empty(await NextAsync(script.Id));
    }

    [Fact]
    public async Task IntervalTrigger_FiresScheduledRuns_AndPauseStopsThemUntilResumed()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Interval"), "'tick'");

        await SetTrigger(new SetTriggerRequest { ScriptId = script.Id, Type = TriggerType.Interval, IntervalSeconds = 2 });
        // With a 2-second interval, at least two scheduled runs must appear within the 30-second
        // default wait.
        await ServiceFixture.Eventually(async () => await ScheduledRunsAsync(script.Id) >= 2);

        await service.Send<PauseResumeTriggerResponse>(IpcCommands.PauseTrigger, new PauseTriggerRequest { ScriptId = script.Id });
        // Waiting before taking the baseline lets a fire that may already have begun be recorded
        // first.
        await Task.Delay(1500);
        var paused = await ScheduledRunsAsync(script.Id);
        // Four seconds span two 2-second intervals, so any firing during the pause would raise the
        // count.
        await Task.Delay(4000);
        Assert.Equal(paused, await ScheduledRunsAsync(script.Id));

        await service.Send<PauseResumeTriggerResponse>(IpcCommands.ResumeTrigger, new ResumeTriggerRequest { ScriptId = script.Id });
        await ServiceFixture.Eventually(async () => await ScheduledRunsAsync(script.Id) > paused);
        // Deleting the script also stops its interval trigger from firing into later tests.
        await service.Send<DeleteScriptResponse>(IpcCommands.DeleteScript, new DeleteScriptRequest { ScriptId = script.Id });
    }

    [Fact]
    public async Task OneShotTrigger_FiresOnce()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("One Shot"), "'once'");

        await SetTrigger(new SetTriggerRequest { ScriptId = script.Id, Type = TriggerType.OneShot, RunAt = DateTime.UtcNow.AddSeconds(1) });

        await ServiceFixture.Eventually(async () => await ScheduledRunsAsync(script.Id) == 1);
        // After the first run appears, three more seconds with only one history entry show that
        // the trigger did not fire again.
        await Task.Delay(3000);
        var run = Assert.Single(await service.HistoryAsync(script.Id));
        Assert.Equal(RunStatus.Succeeded, (await service.WaitForRunAsync(run.Id)).Status);
    }
}
