/*
 * Runs the service end of two named pipes to the UI: a request/response command pipe and a
 * write-only push pipe named with a "_Push" suffix. RunAsync starts the push loop without awaiting
 * it, then keeps accepting command connections and hands each one to its own handler, which reads
 * one JSON request per line, passes it to the dispatcher and writes one JSON response line back.
 * The Push* methods wrap a payload in an IpcRequest envelope and either write it straight through
 * the current push writer or queue it for the push loop to send once a client connects.
 * _pushWriter, _pushQueue and _pushLock are shared between the push loop and any caller of the
 * Push* methods.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;
using PSMan.Core.Models;

namespace PSMan.Service.Ipc;

public class PipeServer
{
    private readonly ILogger<PipeServer> _logger;
    private readonly MessageDispatcher _dispatcher;

    // Single push pipe — kept open for the lifetime of the client connection.
    private StreamWriter? _pushWriter;
    /// <summary>
    /// Holds serialized push lines while no push client is connected or a direct write failed;
    /// PushAsync stops adding once it holds 500.
    /// </summary>
    private readonly ConcurrentQueue<string> _pushQueue = new();
    // Every run's pushes and the push loop share the one writer, so one line goes out at a time.
    private readonly SemaphoreSlim _pushLock = new(1, 1);
    private string? _pipeName;

    public PipeServer(
        ILogger<PipeServer> logger,
        MessageDispatcher dispatcher)
    {
        _logger = logger;
        _dispatcher = dispatcher;
    }

    public async Task RunAsync(string pipeName, CancellationToken ct)
    {
        _pipeName = pipeName;
        // Single persistent push pipe — one connection for all push messages.
        _ = RunPushPipeAsync(pipeName + "_Push", ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // MaxAllowedServerInstances lets a fresh instance wait for the next client while
                // earlier connections are still being served.
                var pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Cancellation surfaces here as OperationCanceledException, which the catch below
                // turns into leaving the loop.
                await pipe.WaitForConnectionAsync(ct);
                _logger.LogInformation("UI connected to command pipe");
                // Not awaited, so the loop returns at once to accept another client; the handler
                // owns and disposes this pipe.
                _ = HandleConnectionAsync(pipe, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Command pipe error");
                // The pause keeps a repeating failure from spinning the loop.
                await Task.Delay(1000, ct);
            }
        }
    }

    /// <summary>
    /// Without a byte-order mark, the first line read by the client starts directly with the JSON
    /// text.
    /// </summary>
    private static readonly Encoding PipeEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using var _ = pipe;
        using var reader = new StreamReader(pipe, PipeEncoding);
        using var writer = new StreamWriter(pipe, PipeEncoding) { AutoFlush = true };
        try
        {
            // A null line means the client closed its end; cancellation is only checked after a
            // line has arrived.
            while (await reader.ReadLineAsync() is { } line && !ct.IsCancellationRequested)
            {
                // Logs the first character as a hex code, such as 0x007B for '{', to show what
                // actually starts the line.
                _logger.LogDebug("Pipe received {Chars} chars, first='{First}'", line.Length, line.Length > 0 ? $"0x{(int)line[0]:X4}" : "(empty)");
                // Malformed JSON throws and ends this connection through the outer catch; a line
                // holding the JSON literal null gives null and is skipped.
                var request = JsonSerializer.Deserialize<IpcRequest>(line);
                if (request is null)
                {
                    _logger.LogWarning("Could not deserialize pipe message (len={Len}): {Preview}",
                        line.Length, line.Length <= 80 ? line : line[..80]);
                    continue;
                }

                _logger.LogDebug("Dispatching command: {Command}", request.Command);
                // Each request is awaited before the next line is read, so responses go back in
                // request order.
                var response = await _dispatcher.DispatchAsync(request);
                try
                {
                    await writer.WriteLineAsync(JsonSerializer.Serialize(response));
                    await writer.FlushAsync();
                    _logger.LogDebug("Responded to command: {Command} success={Success}", request.Command, response.Success);
                }
                catch (IOException)
                {
                    _logger.LogDebug("Pipe closed before response to {Command} could be sent", request.Command);
                    // A closed pipe ends the handler, and the using declarations dispose the
                    // reader, writer and pipe.
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "UI disconnected from command pipe");
        }
    }

    // ── Push ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Maintains a single persistent outbound pipe to the UI.
    /// One connection for the lifetime of the client — no per-message accept/close.
    /// </summary>
    private async Task RunPushPipeAsync(string pushPipeName, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Out-only, since the UI never sends on this pipe.
                var pipe = new NamedPipeServerStream(
                    pushPipeName,
                    PipeDirection.Out,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(ct);
                _logger.LogInformation("UI connected to push pipe");
                // Disposing the pipe after the client leaves lets the outer loop create a new
                // instance for the next connection.
                using (pipe)
                {
                    using var writer = new StreamWriter(pipe, PipeEncoding) { AutoFlush = true };
                    // Publishing the writer lets PushAsync write directly instead of going through
                    // the queue.
                    _pushWriter = writer;

                    // Drain any messages queued while we were disconnected.
                    while (_pushQueue.TryDequeue(out var queued))
                        await WriteLineLockedAsync(writer, queued);

                    // Polls the queue every 100 ms while the client stays connected.
                    while (!ct.IsCancellationRequested && pipe.IsConnected)
                    {
                        if (_pushQueue.TryDequeue(out var msg))
                            await WriteLineLockedAsync(writer, msg);
                        else
                            await Task.Delay(100, ct);
                    }

                    // Cleared so PushAsync stops using a writer that is about to be disposed.
                    _pushWriter = null;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (IOException ex) when (ex.Message.Contains("pipe instances are busy") ||
                                          ex.Message.Contains("Pipe is broken") ||
                                          ex.Message.Contains("pipe has been ended"))
            {
                // Expected on UI client disconnect or transient race — the server stays alive.
                _pushWriter = null;
                await Task.Delay(500, ct);
            }
            catch (Exception ex)
            {
                // Any other failure is also logged only at debug level, then the loop retries
                // after a short pause.
                _pushWriter = null;
                _logger.LogDebug("Push pipe error: {Message}", ex.Message);
                await Task.Delay(500, ct);
            }
        }
    }

    private async Task PushAsync(string command, object payload)
    {
        // Each push gets a new GUID in "N" format (32 hex digits, no hyphens), and the payload is
        // serialized on its own so the envelope carries it as a JSON string.
        var msg = new IpcRequest
        {
            Command = command,
            RequestId = Guid.NewGuid().ToString("N"),
            PayloadJson = JsonSerializer.Serialize(payload)
        };
        var json = JsonSerializer.Serialize(msg);

        if (_pushWriter is not null)
        {
            // If the direct write throws, the writer is dropped and the message falls through to
            // the queue.
            try { await WriteLineLockedAsync(_pushWriter, json); return; }
            catch { _pushWriter = null; } // fall through to queue
        }

        // With 500 lines already queued, the 501st push is discarded without any log.
        if (_pushQueue.Count < 500) _pushQueue.Enqueue(json);
    }

    private async Task WriteLineLockedAsync(StreamWriter writer, string line)
    {
        // Lets only one line at a time onto the shared writer, whether it comes from the push loop
        // or a Push* caller.
        await _pushLock.WaitAsync();
        try { await writer.WriteLineAsync(line); }
        finally { _pushLock.Release(); }
    }

    /// <summary>
    /// The script name comes from the caller, since the run only carries its script id.
    /// </summary>
    public Task PushRunStartedAsync(ScriptRun run, string scriptName)
        => PushAsync("push.run.started", new PushRunStarted
        {
            RunId = run.Id,
            ScriptId = run.ScriptId,
            ScriptName = scriptName,
            StartedAt = run.StartedAt,
            TriggerSource = run.TriggerSource
        });

    /// <summary>
    /// A run with no CompletedAt gets the current UTC time instead.
    /// </summary>
    public Task PushRunCompletedAsync(ScriptRun run)
        => PushAsync("push.run.completed", new PushRunCompleted
        {
            RunId = run.Id,
            ScriptId = run.ScriptId,
            FinalStatus = run.Status,
            CompletedAt = run.CompletedAt ?? DateTime.UtcNow,
            ExitCode = run.ExitCode,
            ErrorSummary = run.ErrorSummary
        });

    /// <summary>
    /// The timestamp is taken when the line is pushed.
    /// </summary>
    public Task PushLogLineAsync(Guid runId, Core.Enums.LogStreamType stream, string? namedLabel, string line)
        => PushAsync("push.run.logline", new PushLogLine
        {
            RunId = runId,
            Stream = stream,
            NamedLabel = namedLabel,
            Line = line,
            Timestamp = DateTime.UtcNow
        });

    /// <summary>
    /// Tells the UI that the script will restart after delaySeconds.
    /// </summary>
    public Task PushRestartScheduledAsync(Guid runId, Guid scriptId, int delaySeconds)
        => PushAsync("push.run.restart", new PushRestartScheduled
        {
            RunId        = runId,
            ScriptId     = scriptId,
            DelaySeconds = delaySeconds
        });
}
