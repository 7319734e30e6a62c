using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommandSender
{
    /// <summary>
    /// Sends packets to the device over TCP or UDP, and reads TCP replies to query packets.
    /// </summary>
    public class ConnectionManager : IDisposable
    {
        private const int CONNECT_TIMEOUT_MS = 2000;
        private const string NEW_LINE = "\r\n";

        private UdpClient udpClient;

        /// <summary>
        /// Sends the message to each ";"-separated address. Succeeds only when every address got
        /// it; each failure gives one error naming the address and port.
        /// </summary>
        public (bool success, List<string> errors) SendMessage(CommunicationMode mode, string ipAddress, int port, string message, bool useNewLine = false)
        {
            var errors = new List<string>();
            byte[] data = Encoding.UTF8.GetBytes(useNewLine ? message + NEW_LINE : message);

            foreach (string address in (ipAddress ?? "").Split(';').Select(a => a.Trim()).Where(a => a.Length > 0))
            {
                try
                {
                    if (mode == CommunicationMode.Udp)
                    {
                        udpClient ??= new UdpClient();
                        udpClient.Send(data, data.Length, address, port);
                    }
                    else
                    {
                        using var client = new TcpClient();
                        if (!client.ConnectAsync(address, port).Wait(CONNECT_TIMEOUT_MS))
                        {
                            throw new TimeoutException($"no answer within {CONNECT_TIMEOUT_MS} ms");
                        }
                        client.GetStream().Write(data, 0, data.Length);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add($"Could not send to {address}:{port} over {mode}: {ex.GetBaseException().Message}");
                }
            }

            return (errors.Count == 0, errors);
        }

        /// <summary>
        /// Sends the packet over TCP and reads the reply: the first byte must come within
        /// firstByteMs, and the reply ends when the device is silent for idleMs or closes.
        /// On failure the reply is null and the error says why.
        /// </summary>
        public async Task<(string reply, string error)> QueryAsync(string host, int port, string packet, int firstByteMs, int idleMs)
        {
            try
            {
                using var client = new TcpClient();
                using (var connecting = new CancellationTokenSource(CONNECT_TIMEOUT_MS))
                {
                    await client.ConnectAsync(host, port, connecting.Token);
                }

                NetworkStream stream = client.GetStream();
                await stream.WriteAsync(Encoding.UTF8.GetBytes(packet));

                using var reply = new MemoryStream();
                var buffer = new byte[4096];
                int waitMs = firstByteMs;
                while (true)
                {
                    int read;
                    using (var waiting = new CancellationTokenSource(waitMs))
                    {
                        try
                        {
                            read = await stream.ReadAsync(buffer, waiting.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                    }
                    if (read == 0)
                    {
                        break;
                    }
                    reply.Write(buffer, 0, read);
                    waitMs = idleMs;
                }

                if (reply.Length == 0)
                {
                    return (null, $"No reply from {host}:{port} within {firstByteMs} ms.");
                }
                return (Encoding.UTF8.GetString(reply.ToArray()), null);
            }
            catch (Exception ex)
            {
                return (null, $"Could not query {host}:{port}: {ex.GetBaseException().Message}");
            }
        }

        public void Dispose()
        {
            udpClient?.Dispose();
            udpClient = null;
        }
    }
}
