/*
 * Exchanges one JSON line per request and one JSON line per reply with a named-pipe server on the
 * local machine. A single semaphore serialises ConnectAsync and every send, so only one request is
 * on the pipe at a time and the shared reader and writer are never used by two calls at once.
 * ConnectAsync must succeed first; until it does, SendRawAsync returns a NOT_CONNECTED failure. A
 * timeout, a closed stream or any exception disposes the pipe and nulls it, which turns
 * IsConnected false until ConnectAsync runs again. SendAsync adds typed payload deserialisation on
 * top of SendRawAsync.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PSMan.Core.Ipc;

namespace PSMan.UI.Ipc
{
    /// <summary>
    /// Thread-safe named-pipe client with a 8-second per-request timeout.
    /// </summary>
    public class PipeClient : IDisposable
    {
        /// <summary>
        /// UTF-8 without a byte order mark, so no preamble bytes come before the first JSON line
        /// written.
        /// </summary>
        private static readonly UTF8Encoding PipeEncoding = new(encoderShouldEmitUTF8Identifier: false);
        private readonly string            _pipeName;
        /// <summary>
        /// Replaced on each connect and set to null after any failure; IsConnected is derived from
        /// it.
        /// </summary>
        private NamedPipeClientStream?     _pipe;
        private StreamReader?              _reader;
        private StreamWriter?              _writer;
        private const int                  RequestTimeoutMs = 8_000;

        /// <summary>
        /// A count of 1 lets only one connect or request run at a time, which also keeps each reply
        /// read paired with the request just written.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public PipeClient(string pipeName = "PSManPipe") => _pipeName = pipeName;

        /// <summary>
        /// False both when there is no pipe (never connected, or torn down after an error) and when
        /// the stream reports it has disconnected.
        /// </summary>
        public bool IsConnected => _pipe?.IsConnected ?? false;

        /// <summary>Attempt to connect to the pipe server (up to timeoutMs).</summary>
        public Task<bool> ConnectAsync(int timeoutMs = 2_000)
        {
            return Task.Run(async () =>
            {
                await _lock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Any earlier pipe is disposed before a new one is made, so a reconnect drops
                    // the old connection.
                    _pipe?.Dispose();
                    _pipe = new NamedPipeClientStream(".", _pipeName,
                        PipeDirection.InOut, PipeOptions.Asynchronous);
                    // The token cancels the connect after timeoutMs (2000 ms by default); the
                    // cancellation surfaces as an exception, which the catch below turns into
                    // false.
                    using var cts = new CancellationTokenSource(timeoutMs);
                    await _pipe.ConnectAsync(cts.Token).ConfigureAwait(false);
                    _reader = new StreamReader(_pipe, PipeEncoding);
                    _writer = new StreamWriter(_pipe, PipeEncoding) { AutoFlush = true };
                    return true;
                }
                catch (Exception)
                {
                    _pipe?.Dispose();
                    _pipe = null;
                    return false;
                }
                finally
                {
                    _lock.Release();
                }
            });
        }

        /// <summary>Send a typed request and deserialise the response payload.</summary>
        public async Task<T?> SendAsync<T>(string command, object? payload = null) where T : class
        {
            var response = await SendRawAsync(command, payload).ConfigureAwait(false);
            // A failed response and a response with no payload both give null, because T is a
            // reference type.
            if (!response.Success || response.PayloadJson is null) return default;
            return JsonSerializer.Deserialize<T>(response.PayloadJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        /// <summary>Send a raw command and get back the IpcResponse envelope.</summary>
        public Task<IpcResponse> SendRawAsync(string command, object? payload = null)
        {
            return Task.Run(async () =>
            {
                await _lock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Checked inside the lock, so a teardown done by an earlier timed-out or
                    // failed request is seen before anything is written.
                    if (!IsConnected)
                        return IpcResponse.Fail("", "NOT_CONNECTED", "Pipe is not connected.");

                    // The payload is serialised to its own JSON string and nested as a string
                    // field, so the request carries it encoded twice.
                    var req = new IpcRequest
                    {
                        Command     = command,
                        PayloadJson = payload is not null
                            ? JsonSerializer.Serialize(payload)
                            : null
                    };
                    var json = JsonSerializer.Serialize(req);

                    // WriteLineAsync ends the JSON with a newline, and the reply is read the same
                    // way with ReadLineAsync.
                    await _writer!.WriteLineAsync(json).ConfigureAwait(false);
                    await _writer!.FlushAsync().ConfigureAwait(false);               // ensure it's on the wire before we read

                    // Read response with a per-request timeout so we never hang forever
                    var readTask    = _reader!.ReadLineAsync();
                    var timeoutTask = Task.Delay(RequestTimeoutMs);
                    // WhenAny returns whichever task finishes first. The read is not cancelled, so
                    // on timeout the pipe is disposed to abandon it.
                    var winner      = await Task.WhenAny(readTask, timeoutTask).ConfigureAwait(false);

                    // With RequestTimeoutMs at 8000, a reply that arrives after 8000 ms is never
                    // read; every later call returns NOT_CONNECTED until ConnectAsync runs.
                    if (winner == timeoutTask)
                    {
                        // Timed out — tear down the stream so the connection is reported as lost
                        _pipe?.Dispose();
                        _pipe = null;
                        return IpcResponse.Fail("", "TIMEOUT",
                            $"No response to '{command}' within {RequestTimeoutMs}ms.");
                    }

                    // The read has already completed, so this await only unwraps the line or
                    // rethrows its exception into the catch below.
                    var line = await readTask.ConfigureAwait(false);
                    // A null line means end of stream: the server closed its end.
                    if (line is null)
                    {
                        _pipe?.Dispose();
                        _pipe = null;
                        return IpcResponse.Fail("", "NO_RESPONSE", "Service closed the connection.");
                    }
                    // A literal JSON null gives PARSE_ERROR. Malformed JSON throws instead and
                    // lands in the PIPE_ERROR branch.
                    return JsonSerializer.Deserialize<IpcResponse>(line,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? IpcResponse.Fail("", "PARSE_ERROR", "Could not parse response JSON.");
                }
                catch (Exception ex)
                {
                    // Any exception, such as a write to a broken pipe or unreadable reply JSON,
                    // drops the connection.
                    _pipe?.Dispose();
                    _pipe = null;
                    return new IpcResponse { Success = false, ErrorCode = "PIPE_ERROR", ErrorMessage = ex.Message };
                }
                finally
                {
                    // Released in finally so that every return path, including the early
                    // NOT_CONNECTED one, frees the next waiting call.
                    _lock.Release();
                }
            });
        }

        /// <summary>
        /// The reader and writer are disposed before the pipe they wrap, and the semaphore last.
        /// </summary>
        public void Dispose()
        {
            _reader?.Dispose();
            _writer?.Dispose();
            _pipe?.Dispose();
            _lock.Dispose();
        }
    }
}
