/*
 * Shared xUnit fixture that starts the service in-process and gives tests helpers to send pipe
 * commands, create scripts and wait on runs. InitializeAsync launches the service, retries the
 * pipe connection until it opens, then starts the push listener and collects its events into
 * Pushes. Send asserts on every response and deserializes its payload, and the other helpers are
 * built on it. Scripts made through CreateScriptAsync are recorded and deleted again in
 * DisposeAsync.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Enums;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Ipc.Dtos;
using PSMan.Data;
using PSMan.UI.Ipc;
using Xunit;

namespace PSMan.Tests;

/// <summary>
/// Starts the real service once through Program.Main and talks to it as the client does, through
/// PipeClient and PushPipeListener. The service's database persists between test runs, so every
/// test makes its own uniquely named scripts.
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public PipeClient Pipe { get; } = new();
    public PushPipeListener Push { get; } = new();
    public ConcurrentQueue<object> Pushes { get; } = new();
    public string ScriptDir { get; } = Directory.CreateTempSubdirectory("psman-tests-").FullName;

    public async Task InitializeAsync()
    {
        // The service runs on a background task that is never awaited, so the fixture detects
        // readiness by polling the pipe.
        _ = Task.Run(() => PSMan.Service.Program.Main([]));
        var deadline = DateTime.UtcNow.AddSeconds(90);
        // Each attempt waits up to 1000 ms, with 500 ms between attempts, for at most 90 seconds
        // in all.
        while (!await Pipe.ConnectAsync(1000))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The service did not open its pipe.");
            await Task.Delay(500);
        }
        Push.RunStarted       += p => Pushes.Enqueue(p);
        Push.RunCompleted     += p => Pushes.Enqueue(p);
        Push.LogLine          += p => Pushes.Enqueue(p);
        Push.RestartScheduled += p => Pushes.Enqueue(p);
        // The push handlers are attached before Start so no event is missed between starting and
        // subscribing.
        Push.Start();
        await Task.Delay(500);
    }

    /// <summary>
    /// Ids of scripts created through CreateScriptAsync, for deletion in DisposeAsync.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _created = new();

    /// <summary>The scripts the tests made go again, so their triggers do not pile up across runs.</summary>
    public async Task DisposeAsync()
    {
        // Raw sends are used, so a script that a test already deleted gets NOT_FOUND without
        // failing the cleanup.
        Push.Stop();
        foreach (var id in _created)
            await Pipe.SendRawAsync(IpcCommands.DeleteScript, new DeleteScriptRequest { ScriptId = id });
    }

    /// <summary>
    /// Keeps the name, a space and the first 8 hex characters of a new Guid, e.g. "Cron" (length 4)
    /// is cut to 13 characters such as "Cron 1a2b3c4d".
    /// </summary>
    public static string Unique(string name) => $"{name} {Guid.NewGuid():N}"[..(name.Length + 9)];

    public async Task<T> Send<T>(string command, object? payload = null) where T : class
    {
        var response = await Pipe.SendRawAsync(command, payload);
        // Fails the test with the command, error code and message, so the caller only ever gets a
        // successful payload.
        Assert.True(response.Success, $"{command}: {response.ErrorCode} {response.ErrorMessage}");
        return System.Text.Json.JsonSerializer.Deserialize<T>(response.PayloadJson!)!;
    }

    public async Task<ScriptDto> CreateScriptAsync(string name, string body, Action<CreateScriptRequest>? configure = null)
    {
        // Each script body gets its own .ps1 file under the temp directory, so tests never share a
        // file.
        var path = Path.Combine(ScriptDir, Guid.NewGuid().ToString("N") + ".ps1");
        await File.WriteAllTextAsync(path, body);
        var request = new CreateScriptRequest { Name = name, FilePath = path };
        // Lets a caller set extra request fields, such as alert or credential options, before it
        // is sent.
        configure?.Invoke(request);
        var script = (await Send<CreateScriptResponse>(IpcCommands.CreateScript, request)).Script;
        _created.Enqueue(script.Id);
        return script;
    }

    public async Task<Guid> RunNowAsync(Guid scriptId) =>
        (await Send<RunScriptNowResponse>(IpcCommands.RunScriptNow, new RunScriptNowRequest { ScriptId = scriptId })).RunId;

    public async Task<ScriptRunDetailDto> WaitForRunAsync(Guid runId, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var run = (await Send<GetRunResponse>(IpcCommands.GetRun, new GetRunRequest { RunId = runId })).Run;
            // Polls every 250 ms until the run leaves Pending and Running, or throws once the
            // deadline passes.
            if (run.Status is not (RunStatus.Pending or RunStatus.Running)) return run;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Run {runId} is still {run.Status}.");
            await Task.Delay(250);
        }
    }

    public async Task<List<ScriptRunSummaryDto>> HistoryAsync(Guid scriptId) =>
        (await Send<GetRunHistoryResponse>(IpcCommands.GetRunHistory, new GetRunHistoryRequest { ScriptId = scriptId })).Runs;

    /// <summary>
    /// Polls the condition every 250 ms, and throws if it is still false after the deadline, 30
    /// seconds by default.
    /// </summary>
    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(250);
        }
    }

    /// <summary>The service's own database, for what the pipe does not show.</summary>
    public static PsManDbContext OpenDb() => new(new DbContextOptionsBuilder<PsManDbContext>()
        .UseSqlite($"Data Source={PSMan.Service.Program.GetDbPath()}").Options);
}

/// <summary>
/// Puts every class marked with the Service collection on this one fixture instance, and xUnit does
/// not run tests in the same collection in parallel.
/// </summary>
[CollectionDefinition("Service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
