/*
 * Tests how variables, credentials and watched log files reach and shape a run, through the pipe
 * and in places straight through the service's database. RunOutputAsync starts a run now, waits
 * for it and returns the lines of its Output stream. Names carry unique tags or suffixes because
 * global variables and credentials persist between test runs. The credential tests read and
 * overwrite the stored encrypted password with Entity Framework to check what the pipe does not
 * expose.
 */
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Crypto;
using PSMan.Core.Enums;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using Xunit;

namespace PSMan.Tests;

[Collection("Service")]
public class VariableCredentialTests(ServiceFixture service)
{
    private async Task<string[]> RunOutputAsync(Guid scriptId)
    {
        var run    = await service.WaitForRunAsync(await service.RunNowAsync(scriptId));
        // Exactly one Output stream is expected per run, and its lines are fetched by that
        // stream's id.
        var output = run.LogStreams.Single(s => s.StreamType == LogStreamType.Output);
        return (await service.Send<GetRunLogContentResponse>(IpcCommands.GetRunLogContent,
            new GetRunLogContentRequest { RunLogStreamId = output.Id })).Lines;
    }

    /// <summary>
    /// With no id a new global variable is created, and with an id the existing one is updated.
    /// </summary>
    private Task<SetGlobalVariableResponse> SetGlobal(string name, VariableType type, string value, bool enabled = true, Guid? id = null) =>
        service.Send<SetGlobalVariableResponse>(IpcCommands.SetGlobalVariable,
            new SetGlobalVariableRequest { Id = id, Name = name, Type = type, Value = value, IsEnabled = enabled });

    [Fact]
    public async Task Variables_ReachTheRun_ScriptOverGlobal_DisabledLeftOut_SecretDecrypted()
    {
        // The first 8 hex characters of a Guid make the global variable names unique for this run.
        var tag    = Guid.NewGuid().ToString("N")[..8];
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Vars"),
            $"\"shared=$Shared_{tag}\"; \"off=[$Off_{tag}]\"; \"secret=$Secret_{tag}\"");
        await SetGlobal($"Shared_{tag}", VariableType.String, "global");
        await SetGlobal($"Off_{tag}", VariableType.String, "hidden", enabled: false);
        var secret = (await SetGlobal($"Secret_{tag}", VariableType.Secret, "s3cret")).Variable!;
        // A script-level value for the same name as a global, which must win in the run.
        await service.Send<SetScriptVariableResponse>(IpcCommands.SetScriptVariable, new SetScriptVariableRequest
        {
            ScriptId = script.Id, Name = $"Shared_{tag}", Value = "script"
        });

        var lines = await RunOutputAsync(script.Id);

        // Each line is cut after its first "] ", leaving the printed text, and the disabled global
        // expands to nothing, giving "off=[]".
        Assert.Equal(["shared=script", "off=[]", "secret=s3cret"], lines.Select(l => l[(l.IndexOf("] ") + 2)..]));
        // The stored value of a Secret is not the plain text, but decrypting it gives the value
        // back, while the run received it in plain text.
        Assert.NotEqual("s3cret", secret.Value);
        Assert.Equal("s3cret", DpapiEncryptor.Decrypt(secret.Value));
        // Updating the secret with an empty value leaves the stored encrypted value as it was.
        var kept = (await SetGlobal(secret.Name, VariableType.Secret, "", id: secret.Id)).Variable!;
        Assert.Equal(secret.Value, kept.Value);

        var globals = (await service.Send<GetGlobalVariablesResponse>(IpcCommands.GetGlobalVariables)).Variables;
        // Cleanup deletes every global whose name ends with this test's tag.
        foreach (var v in globals.Where(v => v.Name.EndsWith(tag)))
            await service.Send<DeleteGlobalVariableResponse>(IpcCommands.DeleteGlobalVariable, new DeleteGlobalVariableRequest { VariableId = v.Id });
    }

    private async Task<Guid> CreateCredentialAsync(string password = "P@ss-123") =>
        (await service.Send<CreateCredentialResponse>(IpcCommands.CreateCredential, new CreateCredentialRequest
        {
            Name = ServiceFixture.Unique("Cred"), Domain = "CORP", Username = "svc-runner", Password = password
        })).CredentialId;

    [Fact]
    public async Task Credential_Lifecycle_NeverSendsThePassword()
    {
        var id = await CreateCredentialAsync();
        // The raw credential list payload includes the new id but never the plain password.
        var list = await service.Pipe.SendRawAsync(IpcCommands.GetCredentials);
        Assert.Contains(id.ToString(), list.PayloadJson);
        Assert.DoesNotContain("P@ss-123", list.PayloadJson);
        // Reads the encrypted password straight from the database, since the pipe does not return
        // it.
        string? StoredPassword() { using var db = ServiceFixture.OpenDb(); return db.CredentialProfiles.Find(id)!.EncryptedPassword; }
        var stored = StoredPassword();

        // With ChangePassword false and an empty password, only name, domain and user are updated.
        await service.Send<UpdateCredentialResponse>(IpcCommands.UpdateCredential, new UpdateCredentialRequest
        {
            CredentialId = id, Name = "Renamed", Domain = "CORP", Username = "svc-runner", Password = "", ChangePassword = false
        });

        var got = (await service.Send<GetCredentialResponse>(IpcCommands.GetCredential, new GetCredentialRequest { CredentialId = id })).Credential;
        Assert.Equal(("Renamed", "CORP", "svc-runner"), (got.Name, got.Domain, got.Username));
        Assert.Equal(stored, StoredPassword());
        Assert.Equal("P@ss-123", DpapiEncryptor.Decrypt(stored!));
        // The test command checks the stored credential, and succeeds for this one.
        Assert.True((await service.Send<TestCredentialResponse>(IpcCommands.TestCredential, new TestCredentialRequest { CredentialId = id })).Success);

        await service.Send<DeleteCredentialResponse>(IpcCommands.DeleteCredential, new DeleteCredentialRequest { CredentialId = id });
        // Raw send, because a deleted credential comes back as a NOT_FOUND error response.
        Assert.Equal("NOT_FOUND", (await service.Pipe.SendRawAsync(IpcCommands.GetCredential, new GetCredentialRequest { CredentialId = id })).ErrorCode);
    }

    [Fact]
    public async Task RunUnderACredential_RecordsRunAsUser_AndTheCredentialsLastUse()
    {
        var credId = await CreateCredentialAsync();
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Run As"), "'as someone'", r => r.CredentialProfileId = credId);

        var run = await service.WaitForRunAsync(await service.RunNowAsync(script.Id));

        Assert.Equal((RunStatus.Succeeded, @"CORP\svc-runner", true), (run.Status, run.RunAsUser, run.ImpersonationSucceeded));
        using var db = ServiceFixture.OpenDb();
        var cred = db.CredentialProfiles.Find(credId)!;
        // A successful run stores on the credential which script used it last and that the run
        // succeeded.
        Assert.Equal((script.Id, true), (cred.LastUsedByScriptId, cred.LastRunSucceeded));
        await service.Send<DeleteCredentialResponse>(IpcCommands.DeleteCredential, new DeleteCredentialRequest { CredentialId = credId });
    }

    [Fact]
    public async Task CredentialTest_OfAPasswordThatCannotBeDecrypted_FailsWithTheReason()
    {
        var credId = await CreateCredentialAsync();
        // Writes a new password value straight into the database, bypassing the service, and
        // disposes the context before the test command reads it.
        using (var db = ServiceFixture.OpenDb())
            await db.CredentialProfiles.Where(c => c.Id == credId)
                .ExecuteUpdateAsync(u => u.SetProperty(c => c.EncryptedPassword, Convert.ToBase64String(new byte[64])));

        var test = await service.Send<TestCredentialResponse>(IpcCommands.TestCredential, new TestCredentialRequest { CredentialId = credId });

        Assert.False(test.Success);
        // The test reports failure with a reason that mentions decryption instead of throwing.
        Assert.Contains("decrypt", test.FailureReason);
        await service.Send<DeleteCredentialResponse>(IpcCommands.DeleteCredential, new DeleteCredentialRequest { CredentialId = credId });
    }

    [Fact]
    public async Task WatchedFile_Lifecycle_AndReadingTheLastLinesOfAFileBeingWritten()
    {
        var script = await service.CreateScriptAsync(ServiceFixture.Unique("Watched"), "'x'");
        var path   = Path.Combine(service.ScriptDir, Guid.NewGuid().ToString("N") + ".log");
        // The file stays open for writing with ReadWrite sharing and flushes each line, so the
        // service reads it while it is still being written.
        using var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        for (var i = 1; i <= 10; i++) writer.WriteLine($"entry {i}");

        // A request without an Id adds a watched file, and one with the returned Id updates it in
        // place.
        var file = (await service.Send<SetWatchedLogFileResponse>(IpcCommands.SetWatchedLogFile,
            new SetWatchedLogFileRequest { ScriptId = script.Id, Label = "App", FilePath = path })).File!;
        await service.Send<SetWatchedLogFileResponse>(IpcCommands.SetWatchedLogFile,
            new SetWatchedLogFileRequest { Id = file.Id, ScriptId = script.Id, Label = "Renamed", FilePath = path });

        var listed = (await service.Send<GetWatchedLogFilesResponse>(IpcCommands.GetWatchedLogFiles,
            new GetWatchedLogFilesRequest { ScriptId = script.Id })).Files;
        // The rename changes the label of the same entry without adding a second one.
        Assert.Equal((file.Id, "Renamed"), (Assert.Single(listed).Id, listed[0].Label));
        var read = await service.Send<ReadWatchedLogFileResponse>(IpcCommands.ReadWatchedLogFile,
            new ReadWatchedLogFileRequest { Id = file.Id, Lines = 3 });
        // Asking for 3 lines returns the last three of the ten written, oldest first.
        Assert.Equal(["entry 8", "entry 9", "entry 10"], read.Lines);

        await service.Send<DeleteWatchedLogFileResponse>(IpcCommands.DeleteWatchedLogFile, new DeleteWatchedLogFileRequest { Id = file.Id });
        Assert.Empty((await service.Send<GetWatchedLogFilesResponse>(IpcCommands.GetWatchedLogFiles,
            new GetWatchedLogFilesRequest { ScriptId = script.Id })).Files);
    }
}
