/*
 * Runs a background accept loop on a named pipe and passes each parsed one-line message to a
 * callback. Each accepted connection goes to its own task, so the loop returns to accepting at
 * once. Dispose cancels the shared token, which ends the loop and any pending reads. The callback
 * runs on thread-pool threads and may run for several connections at once.
 */
using System.IO.Pipes;
using System.Text;

namespace AX;
public sealed class PipeListener : IDisposable {
    readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Starts the loop and returns without waiting; no reference to the task is kept.
    /// </summary>
    public PipeListener(string name, Action<ToolMessage> onMessage) =>
        Task.Run(() => LoopAsync(name, onMessage, _stop.Token));

    static async Task LoopAsync(string name, Action<ToolMessage> onMessage, CancellationToken token) {
        var fails = 0;
        while (!token.IsCancellationRequested) {
            NamedPipeServerStream? server = null;
            try {
                server = new NamedPipeServerStream(name,
                    PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                fails = 0;
                var connected = server;
                // Clearing server hands ownership to the reader task, so the catch blocks below
                // never dispose a stream that has connected.
                server = null;
                _ = Task.Run(() => ReadOneAsync(connected, onMessage, token));
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
                server?.Dispose();
                break;
            } catch (Exception ex) {
                server?.Dispose();
                // Expected pipe failures are not logged, but they still count toward the backoff
                // below.
                if (ex is not (IOException or OperationCanceledException or UnauthorizedAccessException))
                    CrashGuard.Log("tool-pipe", ex);
                try {
                    // The first three consecutive failures retry at once. From the fourth on, the
                    // loop waits fails seconds, capped at 30: 4 s, 5 s, and so on up to 30 s. A
                    // successful connection resets the count.
                    if (++fails > 3)
                        await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, fails)), token).ConfigureAwait(false);
                } catch (OperationCanceledException) { break; }
            }
        }
    }

    static async Task ReadOneAsync(NamedPipeServerStream server, Action<ToolMessage> onMessage, CancellationToken token) {
        try {
            using (server)
            using (var reader = new StreamReader(server, new UTF8Encoding(false))) {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                // A client has three seconds to send its line; a slow or silent one is dropped
                // with no message delivered.
                limit.CancelAfter(TimeSpan.FromSeconds(3));
                if (ToolMessage.TryParse(await reader.ReadLineAsync(limit.Token).ConfigureAwait(false),
                                         out var message))
                    onMessage(message);
            }
        } catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) {
        } catch (Exception ex) {
            CrashGuard.Log("tool-message", ex);
        }
    }

    public void Dispose() => _stop.Cancel();
}
