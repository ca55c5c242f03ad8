/*
 * Sends one JSON request line over the named pipe and reads one JSON response line back, opening a
 * fresh connection for every call. GetStatusAsync and ScanAsync only build the request and pass it
 * to SendAsync, which turns every failure into a null result.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxveLor.Core.Ipc
{
    public sealed class IpcClient
    {
        private readonly int _timeoutMs;

        public IpcClient(int timeoutMs = 4000)
        {
            _timeoutMs = timeoutMs;
        }

        public async Task<IpcResponse?> SendAsync(IpcRequest request, CancellationToken ct = default)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", IpcConstants.PipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous);
                // The timeout bounds only the connect step. After it, the read waits until the
                // server replies, closes the pipe or ct is cancelled.
                await client.ConnectAsync(_timeoutMs, ct);
                await using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);
                await writer.WriteLineAsync(JsonSerializer.Serialize(request));
                var line = await reader.ReadLineAsync(ct);
                // A null line means the server closed without answering. Connect timeouts, pipe
                // errors and malformed JSON fall into the catch and also return null, so callers
                // cannot tell these cases apart.
                return line == null ? null : JsonSerializer.Deserialize<IpcResponse>(line);
            }
            catch
            {
                return null;
            }
        }

        public Task<IpcResponse?> GetStatusAsync(CancellationToken ct = default) =>
            SendAsync(new IpcRequest { Action = IpcActions.GetStatus }, ct);

        public Task<IpcResponse?> ScanAsync(bool full, CancellationToken ct = default) =>
            SendAsync(new IpcRequest { Action = full ? IpcActions.ScanFull : IpcActions.ScanQuick }, ct);
    }
}
