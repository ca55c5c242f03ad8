/*
 * Serves requests on the named pipe one connection at a time. RunAsync creates a pipe instance,
 * waits for a client, runs HandleConnectionAsync, and disposes the instance before creating the
 * next one. Each connection carries exactly one request line, which is deserialized and passed to
 * the injected handler. The handler's reply, or an error response built from its exception, is
 * written back as one line. On Windows the pipe is created with an access list; elsewhere a plain
 * pipe with the same name is used.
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
    public sealed class IpcServer
    {
        /// <summary>
        /// Receives each parsed request and decides the response, so all action dispatch lives
        /// outside this class.
        /// </summary>
        private readonly Func<IpcRequest, Task<IpcResponse>> _handler;

        public IpcServer(Func<IpcRequest, Task<IpcResponse>> handler)
        {
            _handler = handler;
        }

        public async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The using disposes this instance after each exchange, which ends the
                    // client's connection. Clients arriving meanwhile wait in ConnectAsync until
                    // the next instance exists.
                    using var server = CreateSecuredPipe();
                    await server.WaitForConnectionAsync(ct);
                    await HandleConnectionAsync(server, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Any other failure, such as a broken pipe during the write, pauses 500 ms
                    // before the loop retries. If ct is cancelled during this delay, the
                    // OperationCanceledException is thrown from inside this catch block and leaves
                    // RunAsync, instead of reaching the break above.
                    await Task.Delay(500, ct);
                }
            }
        }

        private static NamedPipeServerStream CreateSecuredPipe()
        {
            // Fuori da Windows le ACL delle pipe non esistono: stessa pipe, senza ACL.
            if (!OperatingSystem.IsWindows())
                return new NamedPipeServerStream(IpcConstants.PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var security = new PipeSecurity();
            var authenticatedUsers = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
            // Gli utenti si collegano soltanto: nessuna nuova istanza della pipe, che un processo
            // qualunque potrebbe altrimenti aprire al posto del servizio.
            security.AddAccessRule(new PipeAccessRule(
                authenticatedUsers,
                PipeAccessRights.ReadWrite |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadPermissions,
                System.Security.AccessControl.AccessControlType.Allow));
            var administrators = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            // Administrators receive full control over the pipe, on top of the narrower rule for
            // authenticated users.
            security.AddAccessRule(new PipeAccessRule(
                administrators,
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            return NamedPipeServerStreamAcl.Create(
                IpcConstants.PipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.Asynchronous,
                inBufferSize: 0,
                outBufferSize: 0,
                pipeSecurity: security);
        }

        private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
        {
            using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true);
            await using var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            var line = await reader.ReadLineAsync(ct);
            // A blank or missing line gets no reply at all; the client then reads end of stream
            // and returns null.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            IpcResponse response;
            try
            {
                // The JSON literal null deserializes to null, so it becomes an empty request with
                // Action "" that still reaches the handler.
                var request = JsonSerializer.Deserialize<IpcRequest>(line) ?? new IpcRequest();
                response = await _handler(request);
            }
            catch (Exception ex)
            {
                // Malformed JSON and handler exceptions both end here, so the client still gets a
                // well-formed reply with Ok false and the exception text as Message.
                response = new IpcResponse { Ok = false, Message = ex.Message };
            }

            // Errors while writing are not caught here and surface in the general catch of
            // RunAsync.
            await writer.WriteLineAsync(JsonSerializer.Serialize(response));
        }
    }
}
