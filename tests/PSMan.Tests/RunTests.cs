/*
 * Runs scripts end to end through the shared ServiceFixture in the Service collection. The tests
 * check run status, pushes, stored log lines, cancellation, timeouts, auto-restart, log purging
 * and the reset of stuck runs. Each test makes its own scripts with ServiceFixture.Unique, so
 * tests that share one service and database do not pick up each other's runs. Most tests start a
 * run with RunNowAsync, wait for its final state with WaitForRunAsync, then read streams or
 * history over the pipe. A few change rows in the database directly before calling the service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PSMan.Core.Crypto;
using PSMan.Core.Enums;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using PSMan.Data;
using PSMan.Data.Repositories;
using PSMan.Service.Logging;
using Xunit;

namespace PSMan.Tests;

[Collection("Service")]
public class RunTests(ServiceFixture service)
{
    /// <summary>
    /// Reads the stored lines of a stream; CleanRun shows that offset 1 with limit 2 returns the
    /// second and third lines.
    /// </summary>
    private async Task<string[]> ContentAsync(Guid streamId, int? offset = null, int? limit = null) =>
        (await service.Send<GetRunLogContentResponse>(IpcCommands.GetRunLogContent,
            new GetRunLogContentRequest { RunLogStreamId = streamId, LineOffset = offset, LineLimit = limit })).Lines;

    [Fact]
    public async Task Run_WritesEachStream_PushesItsEvents_AndEndsFailed()
    {
        // The script writes one line to each stream: output, warning, error, and a Write-Log line
        // for the named stream Disk.
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Streams #1"),
            "Write-Output 'out-line'\nWrite-Warning 'warn-line'\nWrite-Error 'err-line'\nWrite-Log Disk 'disk-line'");

        var runId = await service.RunNowAsync(script.Id);
        var run   = await service.WaitForRunAsync(runId);

        // Write-Error alone makes the whole run Failed, and its text ends up in ErrorSummary.
        Assert.Equal(RunStatus.Failed, run.Status);
        Assert.Contains("err-line", run.ErrorSummary);
        Assert.NotNull(run.CompletedAt);
        // The log folder starts with the script name lower-cased, with " #" turned into "-" and
        // spaces into "-"; for example "Run Streams #1" becomes "run-streams-1/".
        Assert.StartsWith(script.Name.ToLowerInvariant().Replace(" #", "-").Replace(' ', '-') + "/", run.LogFolder);
        var streams = (await service.Send<GetRunLogStreamsResponse>(IpcCommands.GetRunLogStreams,
            new GetRunLogStreamsRequest { RunId = runId })).Streams;
        Assert.Equal(run.LogStreams.Count, streams.Count);
        foreach (var (type, text) in new[] { (LogStreamType.Output, "out-line"), (LogStreamType.Warning, "warn-line"),
                                             (LogStreamType.Error, "err-line"), (LogStreamType.Named, "disk-line") })
        {
            // Each stream type occurs exactly once and holds a single line, which contains its
            // text after any prefix.
            var stream = Assert.Single(streams, s => s.StreamType == type);
            Assert.Contains(text, Assert.Single(await ContentAsync(stream.Id)));
        }
        Assert.Equal("Disk", streams.Single(s => s.StreamType == LogStreamType.Named).NamedStreamLabel);

        // Pushes arrive asynchronously, so the test waits for the completion push before it checks
        // the start and line pushes collected along with it.
        await ServiceFixture.Eventually(() => Task.FromResult(service.Pushes.OfType<PushRunCompleted>().Any(p => p.RunId == runId)));
        Assert.Contains(service.Pushes.OfType<PushRunStarted>(), p => p.RunId == runId && p.TriggerSource == RunTriggerSource.Manual);
        Assert.Contains(service.Pushes.OfType<PushLogLine>(), p => p.RunId == runId && p.Line.Contains("out-line"));
        Assert.Equal(RunStatus.Failed, service.Pushes.OfType<PushRunCompleted>().Single(p => p.RunId == runId).FinalStatus);
    }

    [Fact]
    public async Task WriteLog_StampsItsLinesInUtc_OnAMachineThatIsNotSetToUtc()
    {
        // TZ is changed for the whole process and restored in finally; ClearCachedData makes .NET
        // read the local zone again.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Zone"), "Write-Log Disk 'stamped'");
            var run    = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));

            var line = Assert.Single(await ContentAsync(run.LogStreams.Single(s => s.StreamType == LogStreamType.Named).Id));
            // The first space-separated token of the line is parsed as the stamp and converted to
            // UTC, and it must fall within the last two minutes.
            var stamp = DateTime.Parse(line.Split(' ')[0], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            Assert.InRange(stamp, DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task CmdletStandIns_GiveTheCmdletsResults_AndSetLocationStaysInItsRun()
    {
        var dir    = Directory.CreateTempSubdirectory("psman-location-").FullName;
        var cwd    = Directory.GetCurrentDirectory();
        // Each output line is a key=value check of one cmdlet; dir is put in through $$ raw-string
        // interpolation, so the single braces of PowerShell stay literal.
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Stand-ins"), $$"""
            "secure=" + (ConvertFrom-SecureString (ConvertTo-SecureString 'p@ss' -AsPlainText -Force))
            "sort=" + ((10, 9, 100, 2 | Sort-Object) -join ',')
            "sum=" + (1, 2, 3 | Measure-Object -Sum).Sum
            "json=" + ([pscustomobject]@{ A = 1; B = 'x' } | ConvertTo-Json -Compress)
            "uformat=" + (Get-Date -Date ([datetime]'2024-03-05') -UFormat '%Y-%m-%d')
            "property=" + (New-Object PSObject -Property @{ A = 7 }).A
            Set-Location '{{dir}}'
            Set-Content -Path lines.txt -Value @('a', 'b', 'c')
            "location=" + (Get-Location)
            """);

        var run   = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));
        var lines = (await ContentAsync(run.LogStreams.Single(s => s.StreamType == LogStreamType.Output).Id))
            .Select(l => l[(l.IndexOf("[OUT] ") + 6)..]).ToArray();

        Assert.Equal(RunStatus.Succeeded, run.Status);
        // ConvertFrom-SecureString yields DpapiEncryptor ciphertext, so the value is decrypted
        // rather than compared as text.
        Assert.Equal("p@ss", DpapiEncryptor.Decrypt(lines[0]["secure=".Length..]));
        // Sort-Object must sort the numbers as numbers, giving 2,9,10,100, and Get-Location must
        // report the folder chosen by Set-Location.
        Assert.Equal(["sort=2,9,10,100", "sum=6", "json={\"A\":1,\"B\":\"x\"}", "uformat=2024-03-05", "property=7", "location=" + dir],
            lines[1..]);
        Assert.Equal(["a", "b", "c"], File.ReadAllLines(Path.Combine(dir, "lines.txt")));
        // Set-Location in the script must not move the current directory of the test process.
        Assert.Equal(cwd, Directory.GetCurrentDirectory());
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task Run_OfAScriptWhoseFileIsGone_EndsFailed()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Gone"), "'x'");
        // The file is deleted after the script is created, so the run fails when it reads the
        // script.
        File.Delete(script.FilePath);

        var runId = await service.RunNowAsync(script.Id);
        var run   = await service.WaitForRunAsync(runId, seconds: 15);

        Assert.Equal(RunStatus.Failed, run.Status);
        Assert.Contains("Could not find file", run.ErrorSummary);
        await ServiceFixture.Eventually(() => Task.FromResult(
            service.Pushes.OfType<PushRunCompleted>().Any(p => p.RunId == runId && p.FinalStatus == RunStatus.Failed)));
    }

    [Fact]
    public async Task ConcurrentRuns_PushEveryLineWhole_ToAClientThatReadsSlowly()
    {
        // The window's handlers wait for its UI thread, so the client reads each line a little late.
        Action<PushLogLine> slow = _ => Thread.Sleep(1);
        service.Push.LogLine += slow;
        try
        {
            var runIds = new List<Guid>();
            for (var i = 0; i < 4; i++)
                runIds.Add(await service.RunNowAsync((await service.CreateScriptAsync(ServiceFixture.Unique($"Run Push {i}"),
                    "Start-Sleep -Seconds 2; 1..300 | ForEach-Object { \"line $_\" }")).Id));
            foreach (var runId in runIds) await service.WaitForRunAsync(runId);

            // Every run must reach exactly 300 pushed lines; a line that was lost or split would
            // change the count.
            await ServiceFixture.Eventually(() => Task.FromResult(runIds.All(id =>
                service.Pushes.OfType<PushLogLine>().Count(p => p.RunId == id) == 300)), seconds: 15);
        }
        finally { service.Push.LogLine -= slow; }
    }

    [Fact]
    public void RunFolders_OfAScriptThatRunsEveryMinuteForADay_NeverRepeat()
    {
        var writer  = new RunLogWriter(null!);
        // 24 × 60 = 1440 calls made in quick succession must each give a different folder.
        var folders = Enumerable.Range(0, 24 * 60).Select(_ => writer.ResolveRunFolder("script")).ToList();
        Assert.Equal(folders.Count, folders.Distinct().Count());
    }

    [Fact]
    public async Task CleanRun_Succeeds_ShowsInItsHistory_AndItsLinesAreWindowed()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Clean"), "1..5 | ForEach-Object { \"line $_\" }");
        var other  = await service.CreateScriptAsync(ServiceFixture.Unique("Run Other"), "'x'");
        // Another script runs first, so the single history entry below shows the history is
        // filtered by script id.
        await service.WaitForRunAsync(await service.RunNowAsync(other.Id));

        var run = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));

        Assert.Equal(RunStatus.Succeeded, run.Status);
        var output = run.LogStreams.Single(s => s.StreamType == LogStreamType.Output);
        var window = await ContentAsync(output.Id, offset: 1, limit: 2);
        Assert.Equal(2, window.Length);
        Assert.EndsWith("line 2", window[0]);
        Assert.EndsWith("line 3", window[1]);
        var history = Assert.Single(await service.HistoryAsync(script.Id));
        Assert.Equal((run.Id, script.Name, RunTriggerSource.Manual), (history.Id, history.ScriptName, history.TriggerSource));
    }

    [Fact]
    public async Task Cancel_EndsALongRunCancelled_AndTimeoutEndsOneTimedOut()
    {
        // The script prints started and then loops with no end, so only a cancel can end it.
        const string forever = "'started'; while ($true) { Start-Sleep -Milliseconds 100 }";
        var script  = await service.CreateScriptAsync(ServiceFixture.Unique("Run Cancel"), forever);
        var timeout = await service.CreateScriptAsync(ServiceFixture.Unique("Run Timeout"), "Start-Sleep -Seconds 60", r => r.TimeoutSeconds = 1);

        var runId = await service.RunNowAsync(script.Id);
        // Cancel is sent only after the started line has been pushed, so the run is already
        // executing.
        await ServiceFixture.Eventually(() => Task.FromResult(
            service.Pushes.OfType<PushLogLine>().Any(p => p.RunId == runId && p.Line.EndsWith("started"))));
        var cancel = await service.Send<CancelRunResponse>(IpcCommands.CancelRun, new CancelRunRequest { RunId = runId });

        Assert.True(cancel.Cancelled);
        Assert.Equal(RunStatus.Cancelled, (await service.WaitForRunAsync(runId)).Status);
        // TimeoutSeconds 1 against a 60-second sleep must end TimedOut; the wait allows up to 20
        // seconds.
        Assert.Equal(RunStatus.TimedOut, (await service.WaitForRunAsync(await service.RunNowAsync(timeout.Id), seconds: 20)).Status);
    }

    [Fact]
    public async Task AutoRestart_PushesARestart_AndStartsASecondRun()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Restart"), "Start-Sleep -Seconds 2; 'again'",
            r => { r.AutoRestart = true; r.RestartDelaySeconds = 1; });

        var firstId = await service.RunNowAsync(script.Id);

        // With RestartDelaySeconds 1, the restart push for the first run must carry a delay of 1.
        await ServiceFixture.Eventually(() => Task.FromResult(
            service.Pushes.OfType<PushRestartScheduled>().Any(p => p.RunId == firstId && p.DelaySeconds == 1)));
        await ServiceFixture.Eventually(async () => (await service.HistoryAsync(script.Id)).Count >= 2);
        // Index 0 of the history is taken as the newest run.
        var second = (await service.HistoryAsync(script.Id))[0];
        Assert.NotEqual(firstId, second.Id);
        // The second run is cancelled, and the test waits for it to end, so the restart loop stops
        // within this test.
        await service.Send<CancelRunResponse>(IpcCommands.CancelRun, new CancelRunRequest { RunId = second.Id });
        await service.WaitForRunAsync(second.Id);
    }

    [Fact]
    public async Task AutoRestart_StartedAgain_ReplacesTheEarlierLoop_AndCancelStopsTheOneLeft()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Twice"), "'again'",
            r => { r.AutoRestart = true; r.RestartDelaySeconds = 3; });
        // The script is started twice by hand; the later start must replace the earlier restart
        // loop, so that a single loop is left.
        await service.RunNowAsync(script.Id);
        await service.RunNowAsync(script.Id);
        await ServiceFixture.Eventually(async () => (await service.HistoryAsync(script.Id)).Count >= 3);

        var latest = (await service.HistoryAsync(script.Id))[0];
        // Cancelling the newest run must stop the loop that is left.
        Assert.True((await service.Send<CancelRunResponse>(IpcCommands.CancelRun, new CancelRunRequest { RunId = latest.Id })).Cancelled);
        // The count is taken after one second; over the next four seconds, longer than the
        // 3-second restart delay, no new run may appear.
        await Task.Delay(1000);
        var count = (await service.HistoryAsync(script.Id)).Count;
        await Task.Delay(4000);

        Assert.Equal(count, (await service.HistoryAsync(script.Id)).Count);
    }

    [Fact]
    public async Task Purge_DeletesTheLogFoldersOfRunsPastTheirScriptsRetention()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Purge"), "'kept for a day'", r => r.LogRetentionDays = 1);
        var old    = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));
        var recent = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));
        // The old run's start is moved three days back, past the one-day retention, while the
        // recent run keeps its real start.
        using (var db = ServiceFixture.OpenDb())
            await db.ScriptRuns.Where(r => r.Id == old.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(r => r.StartedAt, DateTime.UtcNow.AddDays(-3)));
        var logRoot = (await service.Send<GetSettingsResponse>(IpcCommands.GetSettings)).Settings.LogRootPath;

        // The same writer and database the service uses at startup.
        var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection()
            .AddDbContext<PsManDbContext>(o => o.UseSqlite($"Data Source={PSMan.Service.Program.GetDbPath()}"))
            .AddScoped<SettingsRepository>().AddScoped<ScriptRepository>().AddScoped<RunRepository>()
            .AddSingleton<RunLogWriter>().BuildServiceProvider();
        // The purge runs here on demand, against the service's own database path.
        await services.GetRequiredService<RunLogWriter>().PurgeExpiredLogsAsync();

        // Only the folder of the aged run is deleted.
        Assert.False(Directory.Exists(Path.Combine(logRoot, old.LogFolder)));
        Assert.True(Directory.Exists(Path.Combine(logRoot, recent.LogFolder)));
    }

    [Fact]
    public async Task ResetStuckRuns_FailsRunsLeftRunning()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run Stuck"), "'x'");
        var run    = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));
        // The finished run is set back to Running in the database, so it looks like a run left
        // running.
        using (var db = ServiceFixture.OpenDb())
            await db.ScriptRuns.Where(r => r.Id == run.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(r => r.Status, RunStatus.Running));

        var reset = await service.Send<ResetStuckRunsResponse>(IpcCommands.ResetStuckRuns);

        // The check is at least one, because the count covers every stuck run in the shared
        // database, not only this one.
        Assert.True(reset.ResetCount >= 1);
        Assert.Equal(RunStatus.Failed, (await service.WaitForRunAsync(run.Id)).Status);
    }
}
