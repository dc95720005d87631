/*
 * Covers basic service behaviour and the full life of a script through the pipe. One test sends a
 * command the service does not know and then checks that status and service log requests still
 * succeed. The other creates a script whose header lines declare a variable and a watched log,
 * then reads, lists, updates and deletes it.
 */
using PSMan.Core.Enums;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using Xunit;

namespace PSMan.Tests;

[Collection("Service")]
public class ScriptTests(ServiceFixture service)
{
    [Fact]
    public async Task Service_AnswersStatus_AndSurvivesAnUnknownCommand()
    {
        // Raw send, because an unknown command comes back as an error response and Send would
        // assert on it.
        var unknown = await service.Pipe.SendRawAsync("no.such.command");
        Assert.Equal("UNKNOWN_COMMAND", unknown.ErrorCode);

        var status = await service.Send<ServiceStatusResponse>(IpcCommands.GetServiceStatus);
        Assert.True(status.IsRunning);
        // StartedAt must lie within the last hour and not in the future.
        Assert.InRange(status.StartedAt, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);
        Assert.False(string.IsNullOrEmpty(status.Version));

        var log = await service.Send<GetServiceLogResponse>(IpcCommands.GetServiceLog, new GetServiceLogRequest { Lines = 5 });
        // Asking for 5 lines may return fewer, but at least one.
        Assert.InRange(log.Lines.Length, 1, 5);
    }

    [Fact]
    public async Task Script_Lifecycle()
    {
        var name    = ServiceFixture.Unique("Lifecycle");
        // The header lines declare a String variable named Greeting with default "Hello there" and
        // a watched log labelled App.
        var created = await service.CreateScriptAsync(name,
            "# PSMan-Variable: Greeting String Hello there\n# PSMan-WatchedLog: App /tmp/psman-app.log\nWrite-Output $Greeting");
        var settings = await service.Send<GetSettingsResponse>(IpcCommands.GetSettings);
        // The create request sets no retention, so the script takes the default retention days
        // from settings.
        Assert.Equal(settings.Settings.DefaultLogRetentionDays, created.LogRetentionDays);

        var variables = await service.Send<GetScriptVariablesResponse>(IpcCommands.GetScriptVariables,
            new GetScriptVariablesRequest { ScriptId = created.Id });
        var variable = Assert.Single(variables.Variables);
        Assert.Equal(("Greeting", VariableType.String, "Hello there"), (variable.Name, variable.Type, variable.DefaultValue));
        var watched = await service.Send<GetWatchedLogFilesResponse>(IpcCommands.GetWatchedLogFiles,
            new GetWatchedLogFilesRequest { ScriptId = created.Id });
        Assert.Equal(("App", "/tmp/psman-app.log"), (watched.Files[0].Label, watched.Files[0].FilePath));

        var list = await service.Send<GetScriptsResponse>(IpcCommands.GetScripts);
        Assert.Contains(list.Scripts, s => s.Id == created.Id && s.Name == name);

        await service.Send<UpdateScriptResponse>(IpcCommands.UpdateScript, new UpdateScriptRequest
        {
            ScriptId = created.Id, Name = name + " v2", FilePath = created.FilePath, TimeoutSeconds = 42, LogRetentionDays = 7
        });
        var got = (await service.Send<GetScriptResponse>(IpcCommands.GetScript, new GetScriptRequest { ScriptId = created.Id })).Script!;
        Assert.Equal((name + " v2", 42, 7), (got.Name, got.TimeoutSeconds, got.LogRetentionDays));

        await service.Send<DeleteScriptResponse>(IpcCommands.DeleteScript, new DeleteScriptRequest { ScriptId = created.Id });
        var gone = await service.Send<GetScriptResponse>(IpcCommands.GetScript, new GetScriptRequest { ScriptId = created.Id });
        Assert.Null(gone.Script);
        // A second delete of the same script gets a NOT_FOUND error code instead of succeeding.
        var again = await service.Pipe.SendRawAsync(IpcCommands.DeleteScript, new DeleteScriptRequest { ScriptId = created.Id });
        Assert.Equal("NOT_FOUND", again.ErrorCode);
    }
}
