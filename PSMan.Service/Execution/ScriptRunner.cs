using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PSMan.Core.Crypto;
using PSMan.Core.Enums;
using PSMan.Core.Models;
using PSMan.Data.Repositories;
using PSMan.Service.Ipc;
using PSMan.Service.Logging;

namespace PSMan.Service.Execution;

public class ScriptRunner
{
    private readonly ILogger<ScriptRunner> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    // Root provider kept for PipeServer access (singleton, safe to hold).
    private readonly IServiceProvider _rootProvider;
    private readonly CredentialImpersonator _impersonator;
    private readonly RunLogWriter _logWriter;

    // PipeServer is resolved on demand (it's a Singleton, so no cycle risk).
    private PipeServer PipeServer => _rootProvider.GetRequiredService<PipeServer>();

    // Active runs keyed by run ID
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _activeRuns = new();

    // Restart loop CTS keyed by script ID.
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _restartLoops = new();

    // Maps runId → scriptId for all runs whose restart loop is still active.
    private readonly ConcurrentDictionary<Guid, Guid> _runScripts = new();

    public ScriptRunner(
        ILogger<ScriptRunner> logger,
        IServiceScopeFactory scopeFactory,
        IServiceProvider rootProvider,
        CredentialImpersonator impersonator,
        RunLogWriter logWriter)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _rootProvider = rootProvider;
        _impersonator = impersonator;
        _logWriter = logWriter;
    }

    public bool TryCancel(Guid runId)
    {
        bool cancelled = false;

        // Cancel a currently running run.
        if (_activeRuns.TryGetValue(runId, out var runCts))
        {
            runCts.Cancel();
            cancelled = true;
        }

        // Also cancel the restart loop so no further restarts occur.
        if (_runScripts.TryGetValue(runId, out var scriptId) &&
            _restartLoops.TryGetValue(scriptId, out var loopCts))
        {
            loopCts.Cancel();
            cancelled = true;
        }

        return cancelled;
    }

    public CancellationToken RegisterRestartLoop(Guid scriptId)
    {
        // An older loop for the same script stops restarting; it still holds its token, so its
        // source is cancelled, not disposed.
        if (_restartLoops.TryRemove(scriptId, out var old))
        {
            old.Cancel();
        }
        var cts = new CancellationTokenSource();
        _restartLoops[scriptId] = cts;
        return cts.Token;
    }

    // Removes only the loop's own source, so a newer loop for the same script keeps its own.
    public void UnregisterRestartLoop(Guid scriptId, CancellationToken loopToken)
    {
        if (_restartLoops.TryGetValue(scriptId, out var cts) && cts.Token == loopToken &&
            _restartLoops.TryRemove(KeyValuePair.Create(scriptId, cts)))
        {
            cts.Dispose();
        }
    }

    // Maps runId → scriptId.
    public void PinRunMapping(Guid runId, Guid scriptId) =>
        _runScripts[runId] = scriptId;

    // Removes the runId→scriptId mapping once the run has been observed as terminal by the API.
    public void UnpinRunMapping(Guid runId) =>
        _runScripts.TryRemove(runId, out _);

    public async Task RunWithAutoRestartAsync(
        Script script,
        RunTriggerSource source,
        CancellationToken serviceCt,
        TaskCompletionSource<ScriptRun>? started = null)
    {
        var loopToken = RegisterRestartLoop(script.Id);
        try
        {
            while (!serviceCt.IsCancellationRequested && !loopToken.IsCancellationRequested)
            {
                var run = await ExecuteAsync(script, source, serviceCt, started);

                if (run.Status == RunStatus.Cancelled ||
                    run.Status == RunStatus.TimedOut ||
                    !script.AutoRestart ||
                    serviceCt.IsCancellationRequested ||
                    loopToken.IsCancellationRequested)
                    break;

                _runScripts[run.Id] = script.Id;
                try
                {
                    await PipeServer.PushRestartScheduledAsync(run.Id, script.Id, script.RestartDelaySeconds);
                    // Wait the restart delay, interruptible by service stop or Stop-PSMScript.
                    using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(serviceCt, loopToken);
                    await Task.Delay(TimeSpan.FromSeconds(script.RestartDelaySeconds), delayCts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                finally
                {
                    _runScripts.TryRemove(run.Id, out _);
                }
            }
        }
        finally
        {
            UnregisterRestartLoop(script.Id, loopToken);
        }
    }

    public int ActiveRunCount => _activeRuns.Count;

    public async Task<ScriptRun> ExecuteAsync(
        Script script,
        RunTriggerSource triggerSource,
        CancellationToken serviceCt,
        TaskCompletionSource<ScriptRun>? started = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var runRepo     = scope.ServiceProvider.GetRequiredService<RunRepository>();

        var run = await runRepo.CreateAsync(new ScriptRun
        {
            ScriptId      = script.Id,
            TriggerSource = triggerSource,
            Status        = RunStatus.Pending,
            LogFolder     = _logWriter.ResolveRunFolder(script.LogFolderName),
        });

        // Tells a caller that does not wait for the run which run it started.
        started?.TrySetResult(run);
        await PipeServer.PushRunStartedAsync(run, script.Name);
        _runScripts[run.Id] = script.Id;

        var runCts = CancellationTokenSource.CreateLinkedTokenSource(serviceCt);
        _activeRuns[run.Id] = runCts;

        try
        {
            await RunScriptAsync(scope.ServiceProvider, script, run, runCts.Token);
        }
        catch (Exception ex)
        {
            // A failure before the script's own guarded block (a missing script file, a runspace
            // that does not open) still ends the run as Failed.
            run.Status       = RunStatus.Failed;
            run.CompletedAt  = DateTime.UtcNow;
            run.ErrorSummary = ex.Message.Length > 500 ? ex.Message[..500] : ex.Message;
            _logger.LogError(ex, "Run of {ScriptName} failed", script.Name);
            await runRepo.UpdateAsync(run);
        }
        finally
        {
            _activeRuns.TryRemove(run.Id, out _);
            _runScripts.TryRemove(run.Id, out _);
            runCts.Dispose();
            await PipeServer.PushRunCompletedAsync(run);
        }

        return run;
    }

    private async Task RunScriptAsync(
        IServiceProvider sp,
        Script script,
        ScriptRun run,
        CancellationToken ct)
    {
        var runRepo      = sp.GetRequiredService<RunRepository>();
        var credRepo     = sp.GetRequiredService<CredentialRepository>();

        run.Status = RunStatus.Running;
        await runRepo.UpdateAsync(run);

        // Resolve impersonation credential
        ImpersonationContext? impCtx = null;
        if (script.CredentialProfileId.HasValue)
        {
            var cred = await credRepo.GetByIdAsync(script.CredentialProfileId.Value);
            if (cred is not null)
            {
                impCtx = _impersonator.CreateContext(cred.Domain, cred.Username, cred.EncryptedPassword);
                run.RunAsUser = string.IsNullOrEmpty(cred.Domain)
                    ? cred.Username
                    : $@"{cred.Domain}\{cred.Username}";
                run.ImpersonationSucceeded = impCtx.Succeeded;

                if (!impCtx.Succeeded)
                {
                    run.Status       = RunStatus.ImpersonationFailed;
                    run.CompletedAt  = DateTime.UtcNow;
                    run.ErrorSummary = impCtx.FailureReason;
                    await runRepo.UpdateAsync(run);
                    await credRepo.RecordUsageAsync(script.CredentialProfileId.Value,
                        script.Id, false, impCtx.FailureReason);
                    return;
                }
            }
        }

        using (impCtx)
        {
            // Run the PowerShell invocation inside the impersonated security context.
            if (impCtx is not null)
                await impCtx.RunImpersonatedAsync(async () =>
                {
                    await InvokePowerShellAsync(sp, script, run, ct);
                    return 0;
                });
            else
                await InvokePowerShellAsync(sp, script, run, ct);
        }

        if (script.CredentialProfileId.HasValue && run.ImpersonationSucceeded)
            await credRepo.RecordUsageAsync(script.CredentialProfileId.Value, script.Id,
                run.Status == RunStatus.Succeeded, run.ErrorSummary);
    }

    private async Task InvokePowerShellAsync(
        IServiceProvider sp,
        Script script,
        ScriptRun run,
        CancellationToken ct)
    {
        var varRepo      = sp.GetRequiredService<VariableRepository>();
        var runRepo      = sp.GetRequiredService<RunRepository>();
        var settingsRepo = sp.GetRequiredService<SettingsRepository>();

        var settings = await settingsRepo.GetAsync();

        // Build variable dictionary (global + local override, local wins)
        var variables = await BuildVariableDictionaryAsync(varRepo, script.Id);

        var logFolder   = Path.Combine(settings.LogRootPath, run.LogFolder);
        var namedLogDir = Path.Combine(logFolder, "named");
        Directory.CreateDirectory(logFolder);
        Directory.CreateDirectory(namedLogDir);

        // One log file per PowerShell stream.
        var outputWriter      = new StreamWriter(Path.Combine(logFolder, "output.log"),      false, Encoding.UTF8) { AutoFlush = true };
        var errorWriter       = new StreamWriter(Path.Combine(logFolder, "error.log"),       false, Encoding.UTF8) { AutoFlush = true };
        var warningWriter     = new StreamWriter(Path.Combine(logFolder, "warning.log"),     false, Encoding.UTF8) { AutoFlush = true };
        var informationWriter = new StreamWriter(Path.Combine(logFolder, "information.log"), false, Encoding.UTF8) { AutoFlush = true };

        // Named-log helper; its pipe feeds the named-log consumer.
        var writeLog = new WriteLogHelper();

        // Queue for named-log lines
        var namedLogPipe = new ConcurrentQueue<(string streamName, string message)>();
        var namedPipeTask = ConsumeNamedLogPipeAsync(writeLog.PipeServer, namedLogPipe, namedLogDir, ct);

        // Service-safe script-function replacements for common cmdlets.
        var iss = InitialSessionState.CreateDefault2();
        InjectPsWrappers(iss);

        using var runspace = RunspaceFactory.CreateRunspace(iss);

        runspace.Open();

        try
        {
            using var initPs = PowerShell.Create();
            initPs.Runspace = runspace;
            initPs.AddScript("Import-Module Microsoft.PowerShell.Utility -DisableNameChecking -ErrorAction SilentlyContinue");
            initPs.Invoke();
        }
        catch
        {
            // Ignore initialization failures.
        }

        // Suppress PowerShell module auto-loading.
        runspace.SessionStateProxy.SetVariable(
            "PSModuleAutoLoadingPreference",
            PSModuleAutoLoadingPreference.None);

        // Expose configured variables and run metadata to the script.
        foreach (var (varName, varValue) in variables)
            runspace.SessionStateProxy.SetVariable(varName, varValue);

        runspace.SessionStateProxy.SetVariable("PSMan_ScriptId",       script.Id.ToString());
        runspace.SessionStateProxy.SetVariable("PSMan_RunId",          run.Id.ToString());
        runspace.SessionStateProxy.SetVariable("PSMan_ScriptName",     script.Name);
        runspace.SessionStateProxy.SetVariable("PSMan_TriggerSource",  run.TriggerSource.ToString());

        // Wire the named-log helper into the session.
        writeLog.InjectInto(iss, runspace);

        using var ps = PowerShell.Create();
        ps.Runspace = runspace;
        var scriptText = File.ReadAllText(Path.Combine(settings.ScriptRootPath, script.FilePath));
        ps.AddScript(scriptText);

        var outputLines      = new List<string>();
        var errorLines       = new List<string>();
        var warningLines     = new List<string>();
        var informationLines = new List<string>();

        ps.Streams.Error.DataAdded += (s, e) =>
        {
            var line = $"{DateTime.UtcNow:O} [ERROR] {ps.Streams.Error[e.Index]}";
            errorLines.Add(line);
            errorWriter.WriteLine(line);
            PipeServer.PushLogLineAsync(run.Id, LogStreamType.Error, null, line).GetAwaiter().GetResult();
        };
        ps.Streams.Warning.DataAdded += (s, e) =>
        {
            var line = $"{DateTime.UtcNow:O} [WARN] {ps.Streams.Warning[e.Index].Message}";
            warningLines.Add(line);
            warningWriter.WriteLine(line);
            PipeServer.PushLogLineAsync(run.Id, LogStreamType.Warning, null, line).GetAwaiter().GetResult();
        };
        ps.Streams.Information.DataAdded += (s, e) =>
        {
            var line = $"{DateTime.UtcNow:O} [INFO] {ps.Streams.Information[e.Index].MessageData}";
            informationLines.Add(line);
            informationWriter.WriteLine(line);
            PipeServer.PushLogLineAsync(run.Id, LogStreamType.Information, null, line).GetAwaiter().GetResult();
        };

        try
        {
            try
            {
                // Timeout enforcement via CancellationTokenSource + Task.Run
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(script.TimeoutSeconds));
                using var invokeLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                using var registration = invokeLinkedCts.Token.Register(() => ps.Stop());

                // Drain the output pipe on a dedicated task so stdout reaches output.log
                // (Stop() unblocks it on timeout/cancellation).
                var outputPipe = new PSDataCollection<PSObject>();
                outputPipe.DataAdded += (s, e) =>
                {
                    var line = $"{DateTime.UtcNow:O} [OUT] {outputPipe[e.Index]}";
                    outputLines.Add(line);
                    outputWriter.WriteLine(line);
                    PipeServer.PushLogLineAsync(run.Id, LogStreamType.Output, null, line).GetAwaiter().GetResult();
                };
                await Task.Run(() => ps.Invoke<PSObject>(null, outputPipe));

                if (invokeLinkedCts.Token.IsCancellationRequested)
                {
                    run.Status = ct.IsCancellationRequested
                        ? RunStatus.Cancelled
                        : RunStatus.TimedOut;
                }
                else
                {
                    run.Status = ps.HadErrors ? RunStatus.Failed : RunStatus.Succeeded;
                    if (ps.HadErrors && errorLines.Count > 0)
                        run.ErrorSummary = errorLines[0].Length > 500
                            ? errorLines[0][..500]
                            : errorLines[0];
                }
            }
            catch (OperationCanceledException)
            {
                ps.Stop();
                run.Status = ct.IsCancellationRequested
                    ? RunStatus.Cancelled
                    : RunStatus.TimedOut;
            }
            catch (PipelineStoppedException)
            {
                run.Status = ct.IsCancellationRequested
                    ? RunStatus.Cancelled
                    : RunStatus.TimedOut;
            }
            catch (Exception ex)
            {
                run.Status = RunStatus.Failed;
                run.ErrorSummary = ex.Message.Length > 500
                    ? ex.Message[..500]
                    : ex.Message;
                _logger.LogError(ex, "Unhandled exception running {ScriptName}", script.Name);
            }
        }
        finally
        {
            run.CompletedAt            = DateTime.UtcNow;
            run.ExitCode               = runspace.SessionStateProxy.GetVariable("LASTEXITCODE") as int?;
            run.PeakWorkingSetBytes    = Process.GetCurrentProcess().PeakWorkingSet64;

            // Drain stream pipes and close log files
            // Closing the write end first lets the consumer read to the end before the pipe goes.
            writeLog.PipeClient.Dispose();
            await namedPipeTask;
            writeLog.Dispose();
            outputWriter.Dispose();
            errorWriter.Dispose();
            warningWriter.Dispose();
            informationWriter.Dispose();

            await _logWriter.WriteRunLogsAsync(
                run, outputLines, errorLines, warningLines, informationLines, namedLogPipe);

            await runRepo.UpdateAsync(run);
        }
    }

    // Global variables first; enabled script variables override them by name.
    private static async Task<Dictionary<string, object>> BuildVariableDictionaryAsync(
        VariableRepository varRepo,
        Guid scriptId)
    {
        var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        foreach (var global in await varRepo.GetGlobalsAsync())
        {
            if (global.IsEnabled)
                dict[global.Name] = DecryptVariable(global.Type, global.Value);
        }

        foreach (var local in await varRepo.GetScriptVariablesAsync(scriptId))
        {
            if (local.IsEnabled)
                dict[local.Name] = DecryptVariable(local.Type, local.DefaultValue);
        }

        return dict;
    }

    // Decrypts secret values and converts typed values, falling back to the raw text.
    private static object DecryptVariable(VariableType type, string value)
    {
        var plain = type == VariableType.Secret ? DpapiEncryptor.Decrypt(value) : value;

        return type switch
        {
            VariableType.Integer => int.TryParse(plain, out var number) ? number : (object)plain,
            VariableType.Boolean => bool.TryParse(plain, out var flag) ? flag : (object)plain,
            _                    => plain,
        };
    }

    private static void InjectPsWrappers(InitialSessionState iss)
    {
        void Fn(InitialSessionState s, string name, string body) =>
            s.Commands.Add(new SessionStateFunctionEntry(name, body));

        Fn(iss, "Write-Error", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true,Position=0)][object]$Message,
                    [System.Management.Automation.ErrorCategory]$Category='NotSpecified',
                    [string]$ErrorId='WriteError',
                    [object]$TargetObject=$null
                )
                process {
                    if ($null -eq $Message) { return }
                    if ($Message -is [System.Management.Automation.ErrorRecord]) {
                        $PSCmdlet.WriteError($Message); return
                    }
                    $ex = if ($Message -is [System.Exception]) { $Message } `
                          else { [System.Exception]::new([string]$Message) }
                    $PSCmdlet.WriteError(
                        [System.Management.Automation.ErrorRecord]::new($ex,$ErrorId,$Category,$TargetObject))
                }");
        Fn(iss, "Write-Warning", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$Message)
                process { $PSCmdlet.WriteWarning($Message) }");
        Fn(iss, "Write-Verbose", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$Message)
                process { $PSCmdlet.WriteVerbose($Message) }");
        Fn(iss, "Write-Debug", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$Message)
                process { $PSCmdlet.WriteDebug($Message) }");
        Fn(iss, "Write-Information", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true,Position=0)][object]$MessageData,
                      [string[]]$Tags=@())
                process {
                    $PSCmdlet.WriteInformation(
                        [System.Management.Automation.InformationRecord]::new($MessageData,'Write-Information'))
                }");
        Fn(iss, "Write-Host", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true,Position=0)][object]$Object,
                      [switch]$NoNewline,[object]$Separator,[object]$ForegroundColor,[object]$BackgroundColor)
                process {
                    $text = if ($null -eq $Object) { '' } else { [string]$Object }
                    $PSCmdlet.WriteInformation(
                        [System.Management.Automation.InformationRecord]::new($text,'Write-Host'))
                }");
        Fn(iss, "Write-Progress", @"
                param([Parameter(Position=0)][string]$Activity,[string]$Status,
                      [int]$Id=0,[int]$PercentComplete=-1,[int]$SecondsRemaining=-1,
                      [string]$CurrentOperation,[switch]$Completed)
                # no-op in service context");
        Fn(iss, "Write-Output", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true,Position=0)][object]$InputObject,
                      [switch]$NoEnumerate)
                process { $InputObject }");
        Fn(iss, "Get-Date", @"
                param([System.DateTime]$Date,[string]$Format,[string]$UFormat,
                      [string]$DisplayHint,[switch]$AsUTC)
                $d = if ($PSBoundParameters.ContainsKey('Date')) { $Date } else { [System.DateTime]::Now }
                if ($AsUTC)   { $d = $d.ToUniversalTime() }
                if ($Format)  { $d.ToString($Format) }
                elseif ($UFormat) { Microsoft.PowerShell.Utility\Get-Date -Date $d -UFormat $UFormat }
                else { $d }");
        Fn(iss, "Start-Sleep", @"
                param([Parameter(Position=0)][double]$Seconds=0,[int]$Milliseconds=0)
                $ms = [int]($Seconds*1000)+$Milliseconds
                if ($ms -gt 0) { Microsoft.PowerShell.Utility\Start-Sleep -Milliseconds $ms }");
        Fn(iss, "Test-Path", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string[]]$Path,
                      [string]$PathType='Any',[switch]$IsValid)
                process {
                    foreach ($p in $Path) {
                        if ($IsValid) { $true; continue }
                        $p = Resolve-Path $p
                        switch ($PathType) {
                            'Leaf'      { [System.IO.File]::Exists($p) }
                            'Container' { [System.IO.Directory]::Exists($p) }
                            default     { [System.IO.File]::Exists($p) -or [System.IO.Directory]::Exists($p) }
                        }
                    }
                }");
        Fn(iss, "Split-Path", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$Path,
                      [switch]$Leaf,[switch]$LeafBase,[switch]$Extension,
                      [switch]$IsAbsolute,[switch]$Qualifier,[switch]$NoQualifier)
                process {
                    if     ($Leaf)       { [System.IO.Path]::GetFileName($Path) }
                    elseif ($LeafBase)   { [System.IO.Path]::GetFileNameWithoutExtension($Path) }
                    elseif ($Extension)  { [System.IO.Path]::GetExtension($Path) }
                    elseif ($IsAbsolute) { [System.IO.Path]::IsPathRooted($Path) }
                    else                 { [System.IO.Path]::GetDirectoryName($Path) }
                }");
        Fn(iss, "Join-Path", @"
                param([Parameter(Position=0)][string]$Path,
                      [Parameter(Position=1)][string[]]$ChildPath)
                $r = $Path
                foreach ($c in $ChildPath) { $r = [System.IO.Path]::Combine($r,$c) }
                $r");
        Fn(iss, "Resolve-Path", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$Path,[switch]$Relative)
                # Relative to this runspace's location, which Set-Location keeps apart from other runs.
                process { if ($Path) { [System.IO.Path]::GetFullPath($Path,$PWD.ProviderPath) } }");
        Fn(iss, "Get-Item", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string[]]$Path,[switch]$Force)
                process {
                    foreach ($p in $Path) {
                        $p = Resolve-Path $p
                        if      ([System.IO.File]::Exists($p))      { [System.IO.FileInfo]::new($p) }
                        elseif  ([System.IO.Directory]::Exists($p)) { [System.IO.DirectoryInfo]::new($p) }
                    }
                }");
        Fn(iss, "Get-ChildItem", @"
                param([Parameter(Position=0)][string]$Path='.',[string]$Filter='*',
                      [switch]$Recurse,[switch]$File,[switch]$Directory,[switch]$Force,
                      [string[]]$Include,[string[]]$Exclude)
                $dir = if ([string]::IsNullOrEmpty($Path)) { '.' } else { $Path }
                $dir = Resolve-Path $dir
                $opt = if ($Recurse) { [System.IO.SearchOption]::AllDirectories } `
                       else          { [System.IO.SearchOption]::TopDirectoryOnly }
                try {
                    if (!$File) {
                        foreach ($d in [System.IO.Directory]::GetDirectories($dir,$Filter,$opt)) {
                            [System.IO.DirectoryInfo]::new($d) } }
                    if (!$Directory) {
                        foreach ($f in [System.IO.Directory]::GetFiles($dir,$Filter,$opt)) {
                            [System.IO.FileInfo]::new($f) } }
                } catch { Write-Error $_ }");
        Fn(iss, "New-Item", @"
                param([Parameter(Position=0)][string]$Path,[string]$ItemType='File',
                      [object]$Value,[switch]$Force)
                $Path = Resolve-Path $Path
                if ($ItemType -in 'Directory','d') {
                    [System.IO.Directory]::CreateDirectory($Path) | Out-Null
                    [System.IO.DirectoryInfo]::new($Path)
                } else {
                    $parent = [System.IO.Path]::GetDirectoryName($Path)
                    if ($Force -and $parent -and !(Test-Path $parent)) {
                        [System.IO.Directory]::CreateDirectory($parent) | Out-Null }
                    $content = if ($null -ne $Value) { [string]$Value } else { '' }
                    [System.IO.File]::WriteAllText($Path,$content)
                    [System.IO.FileInfo]::new($Path)
                }");
        Fn(iss, "Remove-Item", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string[]]$Path,
                      [switch]$Recurse,[switch]$Force)
                process {
                    foreach ($p in $Path) {
                        $p = Resolve-Path $p
                        if      ([System.IO.Directory]::Exists($p)) { [System.IO.Directory]::Delete($p,$Recurse) }
                        elseif  ([System.IO.File]::Exists($p))      { [System.IO.File]::Delete($p) }
                    }
                }");
        Fn(iss, "Copy-Item", @"
                param([Parameter(Position=0)][string]$Path,[Parameter(Position=1)][string]$Destination,
                      [switch]$Recurse,[switch]$Force,[switch]$Container)
                $Path = Resolve-Path $Path; $Destination = Resolve-Path $Destination
                if ([System.IO.Directory]::Exists($Path) -and $Recurse) {
                    foreach ($f in [System.IO.Directory]::GetFiles(
                            $Path,'*',[System.IO.SearchOption]::AllDirectories)) {
                        $rel  = $f.Substring($Path.TrimEnd('\','/').Length).TrimStart('\','/')
                        $dest = [System.IO.Path]::Combine($Destination,$rel)
                        [System.IO.Directory]::CreateDirectory(
                            [System.IO.Path]::GetDirectoryName($dest)) | Out-Null
                        [System.IO.File]::Copy($f,$dest,[bool]$Force)
                    }
                } elseif ([System.IO.File]::Exists($Path)) {
                    if ([System.IO.Directory]::Exists($Destination)) {
                        $Destination = [System.IO.Path]::Combine(
                            $Destination,[System.IO.Path]::GetFileName($Path)) }
                    [System.IO.File]::Copy($Path,$Destination,[bool]$Force)
                }");
        Fn(iss, "Move-Item", @"
                param([Parameter(Position=0)][string]$Path,[Parameter(Position=1)][string]$Destination,
                      [switch]$Force)
                $Path = Resolve-Path $Path; $Destination = Resolve-Path $Destination
                if ([System.IO.Directory]::Exists($Path)) {
                    [System.IO.Directory]::Move($Path,$Destination)
                } elseif ([System.IO.File]::Exists($Path)) {
                    if ($Force -and [System.IO.File]::Exists($Destination)) {
                        [System.IO.File]::Delete($Destination) }
                    [System.IO.File]::Move($Path,$Destination)
                }");
        Fn(iss, "Rename-Item", @"
                param([Parameter(Position=0)][string]$Path,[Parameter(Position=1)][string]$NewName,
                      [switch]$Force)
                $Path = Resolve-Path $Path
                $dest = [System.IO.Path]::Combine([System.IO.Path]::GetDirectoryName($Path),$NewName)
                if      ([System.IO.File]::Exists($Path))      { [System.IO.File]::Move($Path,$dest) }
                elseif  ([System.IO.Directory]::Exists($Path)) { [System.IO.Directory]::Move($Path,$dest) }");
        Fn(iss, "Get-Content", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$Path,
                      [int]$TotalCount=0,[int]$Tail=0,[switch]$Raw)
                process {
                    $Path = Resolve-Path $Path
                    if ($Raw) { [System.IO.File]::ReadAllText($Path) }
                    else {
                        $lines = [System.IO.File]::ReadAllLines($Path)
                        if    ($Tail -gt 0)       { $lines[[Math]::Max(0,$lines.Length-$Tail)..($lines.Length-1)] }
                        elseif($TotalCount -gt 0) { $lines[0..([Math]::Min($TotalCount,$lines.Length)-1)] }
                        else                      { $lines }
                    }
                }");
        Fn(iss, "Set-Content", @"
                param([Parameter(Position=0)][string]$Path,
                      [Parameter(ValueFromPipeline=$true,Position=1)][object]$Value,
                      [switch]$NoNewline)
                begin { $buf=[System.Collections.Generic.List[string]]::new() }
                process { foreach ($v in $Value) { $buf.Add([string]$v) } }
                end { [System.IO.File]::WriteAllLines((Resolve-Path $Path),$buf) }");
        Fn(iss, "Add-Content", @"
                param([Parameter(Position=0)][string]$Path,
                      [Parameter(ValueFromPipeline=$true,Position=1)][object]$Value)
                process { foreach ($v in $Value) { [System.IO.File]::AppendAllText((Resolve-Path $Path),[string]$v+[System.Environment]::NewLine) } }");
        Fn(iss, "Get-Location", "param() $PWD.ProviderPath");
        Fn(iss, "Set-Location", @"
                param([Parameter(Position=0)][string]$Path,[switch]$PassThru)
                # The runspace's own location: the process's directory is shared by every run and the service.
                [void]$ExecutionContext.SessionState.Path.SetLocation($Path)
                if ($PassThru) { $Path }");
        Fn(iss, "Where-Object", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                    [Parameter(Position=0)][scriptblock]$FilterScript
                )
                process {
                    if ($null -eq $InputObject) { return }
                    $_ = $InputObject
                    if (. $FilterScript) { $InputObject }
                }");
        Fn(iss, "ForEach-Object", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                    [Parameter(Position=0)][scriptblock]$Process,
                    [scriptblock]$Begin,
                    [scriptblock]$End
                )
                begin   { if ($Begin)   { . $Begin } }
                process {
                    if ($null -eq $InputObject) { return }
                    $_ = $InputObject
                    . $Process
                }
                end     { if ($End)     { . $End } }");
        Fn(iss, "Select-Object", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                    [Parameter(Position=0)][object[]]$Property,
                    [string[]]$ExcludeProperty,
                    [switch]$ExpandProperty,
                    [int]$First=0,[int]$Last=0,[int]$Skip=0,[switch]$Unique
                )
                begin { $coll=[System.Collections.Generic.List[object]]::new(); $n=0 }
                process {
                    $n++
                    if ($Skip -gt 0 -and $n -le $Skip)        { return }
                    if ($First -gt 0 -and ($n-$Skip) -gt $First) { return }
                    if ($null -eq $InputObject) { $coll.Add($null); return }
                    if ($Property) {
                        if ($ExpandProperty) { $coll.Add($InputObject.($Property[0])) }
                        else {
                            $o=[ordered]@{}
                            foreach ($p in $Property) {
                                $k = if ($p -is [string]) { $p } else { $p.Name }
                                $o[$k] = $InputObject.$k
                            }
                            $coll.Add([PSCustomObject]$o)
                        }
                    } else { $coll.Add($InputObject) }
                }
                end {
                    $out = if ($Last -gt 0 -and $coll.Count -gt $Last) {
                               $coll[($coll.Count-$Last)..($coll.Count-1)]
                           } else { $coll }
                    foreach ($x in $out) { $x }
                }");
        Fn(iss, "Sort-Object", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                    [Parameter(Position=0)][string[]]$Property,
                    [switch]$Descending,[switch]$Unique,[switch]$Stable
                )
                begin { $coll=[System.Collections.Generic.List[object]]::new() }
                process { if ($null -ne $InputObject) { $coll.Add($InputObject) } }
                end {
                    $arr = $coll.ToArray()
                    if ($arr.Length -le 1) { $arr; return }
                    $p = if ($Property) { $Property[0] } else { $null }
                    [System.Array]::Sort($arr,[System.Comparison[object]]{
                        param($a,$b)
                        $av = if ($p) { $a.$p } else { $a }
                        $bv = if ($p) { $b.$p } else { $b }
                        # Numbers compare as numbers; values that cannot be compared fall back to text.
                        try   { [System.Management.Automation.LanguagePrimitives]::Compare($av,$bv,$true) }
                        catch { [string]::Compare([string]$av,[string]$bv,[System.StringComparison]::OrdinalIgnoreCase) }
                    })
                    if ($Descending) { [System.Array]::Reverse($arr) }
                    $arr
                }");
        Fn(iss, "Measure-Object", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                    [Parameter(Position=0)][string]$Property,
                    [switch]$Sum,[switch]$Average,[switch]$Maximum,[switch]$Minimum,[switch]$AllStats
                )
                begin { $items=[System.Collections.Generic.List[object]]::new() }
                process { $items.Add($InputObject) }
                end {
                    $r=[PSCustomObject]@{ Count=$items.Count; Sum=$null; Average=$null; Maximum=$null; Minimum=$null; Property=$Property }
                    if ($Sum -or $Average -or $Maximum -or $Minimum -or $AllStats) {
                        $s=0.0; $max=[double]::MinValue; $min=[double]::MaxValue
                        foreach ($item in $items) {
                            $v = [double]$(if ($Property) { $item.$Property } else { $item })
                            $s+=$v
                            if ($v -gt $max) { $max=$v }
                            if ($v -lt $min) { $min=$v }
                        }
                        if ($Sum     -or $AllStats) { $r.Sum=$s }
                        if ($Average -or $AllStats) { $r.Average=if($items.Count){$s/$items.Count}else{0} }
                        if ($Maximum -or $AllStats) { $r.Maximum=$max }
                        if ($Minimum -or $AllStats) { $r.Minimum=$min }
                    }
                    $r
                }");
        Fn(iss, "Group-Object", @"
                [CmdletBinding()]
                param(
                    [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                    [Parameter(Position=0)][string]$Property,
                    [switch]$NoElement,[switch]$AsHashTable
                )
                begin { $d=[ordered]@{} }
                process {
                    $k = if ($Property) { [string]($InputObject.$Property) } else { [string]$InputObject }
                    if (!$d.Contains($k)) { $d[$k]=[System.Collections.Generic.List[object]]::new() }
                    $d[$k].Add($InputObject)
                }
                end {
                    foreach ($k in $d.Keys) {
                        [PSCustomObject]@{
                            Name  = $k
                            Count = $d[$k].Count
                            Group = if ($NoElement) { @() } else { [object[]]$d[$k] }
                        }
                    }
                }");
        Fn(iss, "ConvertTo-Json", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][object]$InputObject,
                      [int]$Depth=2,[switch]$Compress,[switch]$EnumsAsStrings)
                begin { $items=[System.Collections.Generic.List[object]]::new() }
                process { $items.Add($InputObject) }
                end {
                    $obj = if ($items.Count -eq 1) { $items[0] } else { $items.ToArray() }
                    Microsoft.PowerShell.Utility\ConvertTo-Json -InputObject $obj -Depth $Depth -Compress:$Compress -EnumsAsStrings:$EnumsAsStrings
                }");
        Fn(iss, "ConvertFrom-Json", @"
                param([Parameter(ValueFromPipeline=$true,Position=0)][string]$InputObject,
                      [switch]$AsHashtable,[int]$Depth=1024)
                function ConvertJsonElement($el) {
                    switch ($el.ValueKind.ToString()) {
                        'Object' {
                            $h = [ordered]@{}
                            foreach ($p in $el.EnumerateObject()) {
                                $h[$p.Name] = ConvertJsonElement $p.Value
                            }
                            if ($AsHashtable) { $h } else { [PSCustomObject]$h }
                        }
                        'Array'  { @($el.EnumerateArray() | ForEach-Object { ConvertJsonElement $_ }) }
                        'String' { $el.GetString() }
                        'Number' { try { $el.GetInt64() } catch { $el.GetDouble() } }
                        'True'   { $true }
                        'False'  { $false }
                        'Null'   { $null }
                        default  { $el.ToString() }
                    }
                }
                process {
                    $doc = [System.Text.Json.JsonDocument]::Parse($InputObject)
                    ConvertJsonElement $doc.RootElement
                }");
        Fn(iss, "Out-Null", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true)][object]$InputObject)
                process { }");
        Fn(iss, "Out-String", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true)][object]$InputObject,
                      [int]$Width=0,[switch]$NoNewline,[switch]$Stream)
                begin { $sb=[System.Text.StringBuilder]::new() }
                process { [void]$sb.AppendLine([string]$InputObject) }
                end { if ($NoNewline) { $sb.ToString().TrimEnd() } else { $sb.ToString() } }");
        Fn(iss, "Out-File", @"
                [CmdletBinding()]
                param([Parameter(Position=0)][string]$FilePath,
                      [Parameter(ValueFromPipeline=$true)][object]$InputObject,
                      [switch]$Append,[switch]$NoClobber,[switch]$NoNewline)
                begin { $buf=[System.Collections.Generic.List[string]]::new() }
                process { $buf.Add([string]$InputObject) }
                end {
                    $FilePath = Resolve-Path $FilePath
                    if ($Append) { foreach ($l in $buf) { [System.IO.File]::AppendAllText($FilePath,$l+[System.Environment]::NewLine) } }
                    else { [System.IO.File]::WriteAllLines($FilePath,$buf) }
                }");
        Fn(iss, "Format-Table", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true)][object]$InputObject,
                      [Parameter(Position=0)][object[]]$Property,
                      [switch]$AutoSize,[switch]$Wrap,[switch]$HideTableHeaders)
                begin { $coll=[System.Collections.Generic.List[object]]::new() }
                process { $coll.Add($InputObject) }
                end {
                    if ($coll.Count -eq 0) { return }
                    $props = if ($Property) { $Property | ForEach-Object { if ($_ -is [string]) { $_ } else { $_.Name } } }
                             elseif ($coll[0] -is [System.Management.Automation.PSObject]) { $coll[0].Properties.Name }
                             else { @('ToString') }
                    if (!$HideTableHeaders) {
                        $coll[0].PSObject.Properties | Out-Null  # ensure props are resolved
                        ($props -join '  ')
                        ('-' * (($props -join '  ').Length))
                    }
                    foreach ($item in $coll) {
                        ($props | ForEach-Object {
                            $v = if ($_ -eq 'ToString') { [string]$item } else { [string]($item.$_) }
                            $v }) -join '  '
                    }
                }");
        Fn(iss, "Format-List", @"
                [CmdletBinding()]
                param([Parameter(ValueFromPipeline=$true)][object]$InputObject,
                      [Parameter(Position=0)][object[]]$Property)
                process {
                    if ($null -eq $InputObject) { return }
                    $props = if ($Property) { $Property | ForEach-Object { if ($_ -is [string]) { $_ } else { $_.Name } } }
                             elseif ($InputObject -is [System.Management.Automation.PSObject]) { $InputObject.Properties.Name }
                             else { @() }
                    foreach ($p in $props) { ""$p : $($InputObject.$p)"" }
                    ''
                }");
        Fn(iss, "Get-PSDrive", @"
                [CmdletBinding()]
                param([Parameter(Position=0)][string[]]$Name,[string]$PSProvider,[string]$Scope)
                foreach ($d in [System.IO.DriveInfo]::GetDrives()) {
                    $letter = $d.Name.TrimEnd(':\/')
                    if ($Name -and $letter -notin $Name -and $d.Name.TrimEnd('\') -notin $Name) { continue }
                    [PSCustomObject]@{
                        Name        = $letter
                        Root        = $d.RootDirectory.FullName
                        Provider    = 'FileSystem'
                        DriveType   = $d.DriveType.ToString()
                        IsReady     = $d.IsReady
                        Used        = if ($d.IsReady) { $d.TotalSize - $d.TotalFreeSpace } else { $null }
                        Free        = if ($d.IsReady) { $d.AvailableFreeSpace } else { $null }
                        Description = if ($d.IsReady -and $d.VolumeLabel) { $d.VolumeLabel } else { '' }
                    }
                }");
        Fn(iss, "New-PSDrive", @"
                [CmdletBinding()]
                param(
                    [Parameter(Mandatory)][string]$Name,
                    [string]$PSProvider = 'FileSystem',
                    [Parameter(Mandatory)][string]$Root,
                    [System.Management.Automation.PSCredential]$Credential,
                    [string]$Description = '',
                    [switch]$Persist,
                    [string]$Scope
                )
                if ($PSProvider -ne 'FileSystem') { throw ""New-PSDrive: only the FileSystem provider is supported."" }
                $letter = $Name.TrimEnd(':')
                # Extract plain-text password safely from the PSCredential SecureString
                $netUser = $null; $netPass = $null
                if ($Credential) {
                    $netUser = $Credential.UserName
                    $ptr  = [System.Runtime.InteropServices.Marshal]::SecureStringToGlobalAllocUnicode(
                                $Credential.Password)
                    try   { $netPass = [System.Runtime.InteropServices.Marshal]::PtrToStringUni($ptr) }
                    finally { [System.Runtime.InteropServices.Marshal]::ZeroFreeGlobalAllocUnicode($ptr) }
                }
                # Clear any existing UNC-level session to the same host before mapping.
                # This avoids the Windows conflicting-credentials error (1219) when the host
                # already has a cached session under a different account (e.g. the service account).
                # Done via ProcessStartInfo so it never touches the PowerShell thread's credential cache.
                $netHost = $Root.TrimStart('\').Split('\')[0]
                $cleanPsi = [System.Diagnostics.ProcessStartInfo]::new('net.exe')
                $cleanPsi.Arguments             = ""use \\$netHost /delete /y""
                $cleanPsi.UseShellExecute        = $false
                $cleanPsi.RedirectStandardInput  = $true
                $cleanPsi.RedirectStandardOutput = $true
                $cleanPsi.RedirectStandardError  = $true
                $cp = [System.Diagnostics.Process]::Start($cleanPsi)
                $cp.StandardInput.Close()
                $cp.StandardOutput.ReadToEnd() | Out-Null
                $cp.StandardError.ReadToEnd()  | Out-Null
                $cp.WaitForExit()

                # Build and run: net use <X>: <\\root> [password] [/user:<user>] /persistent:<yes|no>
                # NOTE: use a distinct variable name — $Persist is a typed [switch] and cannot hold 'yes'
                $netPersistArg = if ($Persist) { 'yes' } else { 'no' }
                $argList = [System.Collections.Generic.List[string]]::new()
                $argList.Add('use')
                $argList.Add(""${letter}:"")
                $argList.Add($Root)
                if ($netPass) { $argList.Add($netPass) }
                if ($netUser) { $argList.Add(""/user:$netUser"") }
                $argList.Add(""/persistent:$netPersistArg"")
                $psi = [System.Diagnostics.ProcessStartInfo]::new('net.exe')
                foreach ($a in $argList) { $psi.ArgumentList.Add($a) }
                $psi.UseShellExecute        = $false
                $psi.RedirectStandardInput  = $true
                $psi.RedirectStandardOutput = $true
                $psi.RedirectStandardError  = $true
                $p = [System.Diagnostics.Process]::Start($psi)
                $p.StandardInput.Close()
                $stdout = $p.StandardOutput.ReadToEnd()
                $stderr = $p.StandardError.ReadToEnd()
                $p.WaitForExit()
                if ($p.ExitCode -ne 0) {
                    $msg = ($stderr + ' ' + $stdout).Trim()
                    throw ""New-PSDrive failed (exit $($p.ExitCode)): $msg""
                }
                [PSCustomObject]@{
                    Name        = $letter
                    Root        = $Root
                    Provider    = 'FileSystem'
                    Description = $Description
                }");
        Fn(iss, "Remove-PSDrive", @"
                [CmdletBinding()]
                param([Parameter(Mandatory,Position=0,ValueFromPipeline=$true)][string]$Name,
                      [switch]$Force)
                process {
                    $letter = $Name.TrimEnd(':')
                    $psi = [System.Diagnostics.ProcessStartInfo]::new('net.exe')
                    $psi.Arguments             = ""use ${letter}: /delete /y""
                    $psi.UseShellExecute        = $false
                    $psi.RedirectStandardInput  = $true
                    $psi.RedirectStandardOutput = $true
                    $psi.RedirectStandardError  = $true
                    $p = [System.Diagnostics.Process]::Start($psi)
                    $p.StandardInput.Close()
                    $stdout = $p.StandardOutput.ReadToEnd()
                    $stderr = $p.StandardError.ReadToEnd()
                    $p.WaitForExit()
                    if ($p.ExitCode -ne 0 -and !$Force) {
                        $msg = ($stderr + ' ' + $stdout).Trim()
                        throw ""Remove-PSDrive failed (exit $($p.ExitCode)): $msg""
                    }
                }");
        Fn(iss, "Get-Process", @"
                param([Parameter(Position=0)][string[]]$Name,[int[]]$Id)
                if ($Id) {
                    foreach ($i in $Id) { [System.Diagnostics.Process]::GetProcessById($i) }
                } elseif ($Name) {
                    foreach ($n in $Name) { [System.Diagnostics.Process]::GetProcessesByName($n) }
                } else { [System.Diagnostics.Process]::GetProcesses() }");
        Fn(iss, "Start-Process", @"
                param([Parameter(Position=0)][string]$FilePath,
                      [Parameter(Position=1)][string[]]$ArgumentList,
                      [string]$WorkingDirectory,[switch]$Wait,[switch]$NoNewWindow,
                      [switch]$PassThru,[switch]$UseShellExecute,[string]$Verb)
                if (Test-Path $FilePath -PathType Leaf) { $FilePath = Resolve-Path $FilePath }
                $psi=[System.Diagnostics.ProcessStartInfo]::new($FilePath)
                if ($ArgumentList)     { $psi.Arguments=[string]::Join(' ',$ArgumentList) }
                $psi.WorkingDirectory = if ($WorkingDirectory) { Resolve-Path $WorkingDirectory } else { $PWD.ProviderPath }
                $psi.UseShellExecute = [bool]$UseShellExecute
                $p=[System.Diagnostics.Process]::Start($psi)
                if ($Wait -and $p)     { $p.WaitForExit() }
                if ($PassThru -and $p) { $p }");
        Fn(iss, "ConvertTo-SecureString", @"
                param(
                    [Parameter(Position=0,ValueFromPipeline=$true)][string]$String='',
                    [switch]$AsPlainText,
                    [switch]$Force,
                    [byte[]]$Key
                )
                process {
                    if ($AsPlainText) {
                        $ss = [System.Security.SecureString]::new()
                        foreach ($c in $String.ToCharArray()) { $ss.AppendChar($c) }
                        $ss.MakeReadOnly()
                        $ss
                    } else {
                        throw 'ConvertTo-SecureString without -AsPlainText is not supported in this context. Use -AsPlainText -Force.'
                    }
                }");
        Fn(iss, "ConvertFrom-SecureString", @"
                param(
                    [Parameter(Position=0,ValueFromPipeline=$true)][System.Security.SecureString]$SecureString,
                    [byte[]]$Key
                )
                process {
                    $ptr = [System.Runtime.InteropServices.Marshal]::SecureStringToGlobalAllocUnicode($SecureString)
                    try {
                        [PSMan.Core.Crypto.DpapiEncryptor]::Encrypt([System.Runtime.InteropServices.Marshal]::PtrToStringUni($ptr))
                    } finally {
                        [System.Runtime.InteropServices.Marshal]::ZeroFreeGlobalAllocUnicode($ptr)
                    }
                }");
        Fn(iss, "New-Object", @"
                param(
                    [Parameter(Position=0)][string]$TypeName,
                    [Parameter(Position=1)][object[]]$ArgumentList,
                    [hashtable]$Property,
                    [switch]$ComObject
                )
                # Translate PS type accelerators to full CLR names using a switch on strings
                # (avoids evaluating type literals at call time which fails if the assembly
                # is not yet loaded in the AppDomain).
                $resolvedName = switch ($TypeName.ToLower()) {
                    'pscredential'  { 'System.Management.Automation.PSCredential'; break }
                    'securestring'  { 'System.Security.SecureString'; break }
                    'hashtable'     { 'System.Collections.Hashtable'; break }
                    'ordered'       { 'System.Collections.Specialized.OrderedDictionary'; break }
                    'regex'         { 'System.Text.RegularExpressions.Regex'; break }
                    'uri'           { 'System.Uri'; break }
                    'arraylist'     { 'System.Collections.ArrayList'; break }
                    'stringbuilder' { 'System.Text.StringBuilder'; break }
                    'random'        { 'System.Random'; break }
                    default         { $TypeName }
                }
                # Try the CLR GetType lookup first (handles fully-qualified names)
                $type = $null
                try { $type = [System.Type]::GetType($resolvedName, $false, $true) } catch {}
                # Fall back to PowerShell's own type accelerator resolution
                if ($null -eq $type) {
                    try { $type = $resolvedName -as [type] } catch {}
                }
                if ($null -eq $type) { throw ""Cannot find type [$TypeName]."" }
                $obj = if ($ArgumentList -and $ArgumentList.Count -gt 0) {
                    [System.Activator]::CreateInstance($type, [object[]]$ArgumentList)
                } else {
                    [System.Activator]::CreateInstance($type)
                }
                if ($Property) {
                    foreach ($k in $Property.Keys) {
                        if ($obj.PSObject.Properties[$k]) { $obj.$k = $Property[$k] }
                        else { $obj.PSObject.Properties.Add([System.Management.Automation.PSNoteProperty]::new($k,$Property[$k])) } }
                }
                $obj");
    }

    // Consumes tab-separated "stream<TAB>message" lines from the named-log pipe.
    private static async Task ConsumeNamedLogPipeAsync(
        AnonymousPipeServerStream pipe,
        ConcurrentQueue<(string streamName, string message)> queue,
        string namedLogDir,
        CancellationToken ct)
    {
        using var reader = new StreamReader(pipe);
        var writers = new Dictionary<string, StreamWriter>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null && !ct.IsCancellationRequested)
            {
                var tab = line.IndexOf('\t');
                if (tab < 0) continue;

                var streamName = line[..tab];
                var message = line[(tab + 1)..];
                queue.Enqueue((streamName, message));

                if (!writers.TryGetValue(streamName, out var writer))
                {
                    var path = Path.Combine(namedLogDir, streamName.ToLowerInvariant() + ".log");
                    writer = new StreamWriter(path, false, Encoding.UTF8) { AutoFlush = true };
                    writers[streamName] = writer;
                }
                writer.WriteLine(message);
            }
        }
        finally
        {
            foreach (var w in writers.Values) w.Dispose();
        }
    }
}
