/*
 * Holds a client connection to the server's push pipe, named from the base name plus "_Push", and
 * turns each received line into a typed event. Start launches a background loop that connects,
 * reads newline-delimited JSON envelopes until the server closes the stream, then reconnects. Stop
 * or Dispose cancels that loop through the shared token source. Events are raised on the
 * thread-pool thread running the loop, so UI handlers must marshal to the dispatcher themselves.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PSMan.Core.Ipc;
using PSMan.Core.Ipc.Commands;

namespace PSMan.UI.Ipc
{
    public class PushPipeListener : IDisposable
    {
        private readonly string _pushPipeName;
        private CancellationTokenSource? _cts;

        public event Action<PushRunStarted>?     RunStarted;
        public event Action<PushRunCompleted>?   RunCompleted;
        public event Action<PushLogLine>?        LogLine;
        public event Action<PushRestartScheduled>? RestartScheduled;

        public PushPipeListener(string basePipeName = "PSManPipe")
        {
            _pushPipeName = basePipeName + "_Push";
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        public void Stop() => _cts?.Cancel();

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Any connection or read failure other than cancellation waits one second before
                // the loop tries to connect again.
                try
                {
                    using var pipe = new NamedPipeClientStream(
                        ".", _pushPipeName, PipeDirection.In, PipeOptions.Asynchronous);
                    // Waits until the server has created the pipe; cancelling the token raises
                    // OperationCanceledException, which ends the loop.
                    await pipe.ConnectAsync(ct);

                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    string? line;
                    // A null line means the server closed its end; the using declarations then
                    // dispose the pipe and the outer loop reconnects.
                    while ((line = await reader.ReadLineAsync()) != null && !ct.IsCancellationRequested)
                    {
                        // Each line is handled on its own: malformed JSON or an exception from an
                        // event handler is discarded so the connection stays open.
                        try { HandlePush(line); } catch { }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { await Task.Delay(1000, ct); }
            }
        }

        private void HandlePush(string json)
        {
            var req = JsonSerializer.Deserialize<IpcRequest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (req?.PayloadJson == null) return;

            switch (req.Command)
            {
                case "push.run.started":
                    // Only the envelope is read case-insensitively; payloads use default options,
                    // so their property names must match exactly.
                    var s = JsonSerializer.Deserialize<PushRunStarted>(req.PayloadJson);
                    if (s != null) RunStarted?.Invoke(s);
                    break;
                case "push.run.completed":
                // Completed and failed runs both raise RunCompleted, so handlers must tell them
                // apart from the payload.
                case "push.run.failed":
                    var c = JsonSerializer.Deserialize<PushRunCompleted>(req.PayloadJson);
                    if (c != null) RunCompleted?.Invoke(c);
                    break;
                case "push.run.logline":
                    var l = JsonSerializer.Deserialize<PushLogLine>(req.PayloadJson);
                    if (l != null) LogLine?.Invoke(l);
                    break;
                case "push.run.restart":
                    var r = JsonSerializer.Deserialize<PushRestartScheduled>(req.PayloadJson);
                    if (r != null) RestartScheduled?.Invoke(r);
                    break;
            }
        }

        public void Dispose() => Stop();
    }
}
