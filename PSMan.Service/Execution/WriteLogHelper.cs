using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PSMan.Service.Execution;

/// <summary>
/// Manages a per-runspace anonymous pipe that lets a PowerShell script call Write-Log
/// and have those entries stream to PSMan in real-time. The Write-Log function is
/// defined in the runspace by InjectInto.
/// </summary>
public class WriteLogHelper : IDisposable
{
    // The PowerShell function injected into each runspace.
    private const string FunctionBody = """

        function Write-Log {
            param(
                [Parameter(Mandatory, Position=0)] [string]$Label,
                [Parameter(Mandatory, Position=1)] [string]$Message,
                [ValidateSet('Info','Warning','Error')] [string]$Level = 'Info'
            )
            $timestamp = (Get-Date -AsUTC -Format 'yyyy-MM-ddTHH:mm:ss.fffZ')
            $line = "$timestamp [$Level] $Message"
            try {
                $__PSManLogWriter.WriteLine("$Label`t$line")
                $__PSManLogWriter.Flush()
            } catch { }
        }

        """;

    /// <summary>
    /// Read end of the pipe; the consumer that parses "label&lt;TAB&gt;line" entries is expected to
    /// read from this stream.
    /// </summary>
    public AnonymousPipeServerStream PipeServer { get; }
    public AnonymousPipeClientStream PipeClient { get; }

    public WriteLogHelper()
    {
        // HandleInheritability.None keeps the handle in-process, which works because the runspace
        // writes through PipeClient in the same process.
        PipeServer = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.None);
        PipeClient = new AnonymousPipeClientStream(PipeDirection.Out, PipeServer.GetClientHandleAsString());
    }

    /// <summary>
    /// Injects the Write-Log function and the client writer into the given runspace.
    /// </summary>
    public void InjectInto(InitialSessionState iss, Runspace runspace)
    {
        // AutoFlush means every WriteLine reaches the pipe at once, so entries stream while the
        // script runs rather than at the end.
        var writer = new StreamWriter(PipeClient) { AutoFlush = true };
        // The name must match $__PSManLogWriter in FunctionBody; the injected function's catch
        // swallows write failures silently.
        runspace.SessionStateProxy.SetVariable("__PSManLogWriter", writer);

        using var ps = PowerShell.Create();
        ps.Runspace = runspace;
        ps.AddScript(FunctionBody);
        // Running the script defines Write-Log in this runspace, so it must happen before the
        // user's script is invoked here.
        ps.Invoke();
    }

    /// <summary>
    /// Client is disposed before server so the writer side closes first and the reader sees end of
    /// stream.
    /// </summary>
    public void Dispose()
    {
        PipeClient?.Dispose();
        PipeServer?.Dispose();
    }
}
