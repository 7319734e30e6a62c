// Stand-in for the Launchpad/ENGAGE playout device (it does not run here). It listens on a TCP and
// a UDP port of this machine, prints every packet it receives, and answers a TCP query packet
// such as [B] with the reply that the replies file holds for it, one line each: B=clip1.mp4*clip2.mp4
// Usage: LaunchpadDevice TCP-PORT UDP-PORT [REPLIES-FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LaunchpadDevice
{
    public sealed class Device : IDisposable
    {
        private readonly TcpListener tcp;
        private readonly UdpClient udp;
        private readonly Dictionary<string, string> replies;
        private readonly Action<string> print;

        public Device(int tcpPort, int udpPort, Dictionary<string, string> replies, Action<string> print)
        {
            tcp = new TcpListener(IPAddress.Any, tcpPort);
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
            this.replies = replies;
            this.print = print;
            tcp.Start();
            _ = AcceptAsync();
            _ = ReceiveUdpAsync();
        }

        public static Dictionary<string, string> ReadReplies(string path)
        {
            var replies = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    replies[line[..equals].Trim()] = line[(equals + 1)..];
                }
            }
            return replies;
        }

        public static void Main(string[] args)
        {
            var replies = args.Length > 2 ? ReadReplies(args[2]) : new Dictionary<string, string>();
            using var device = new Device(int.Parse(args[0]), int.Parse(args[1]), replies, line =>
            {
                lock (Console.Out)
                {
                    Console.WriteLine(line);
                }
            });
            Console.WriteLine($"# listening on TCP {args[0]} and UDP {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await tcp.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var received = new StringBuilder();
                var buffer = new byte[4096];
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(buffer)) > 0)
                    {
                        received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                        foreach (string packet in TakePackets(received))
                        {
                            print("tcp " + packet);
                            if (replies.TryGetValue(packet[1..^1], out string reply))
                            {
                                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // The sender went away.
                }
            }
        }

        private async Task ReceiveUdpAsync()
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }
                foreach (string packet in TakePackets(new StringBuilder(Encoding.UTF8.GetString(result.Buffer))))
                {
                    print("udp " + packet);
                }
            }
        }

        /// <summary>Removes and returns each complete [...] packet; what follows the last stays.</summary>
        private static List<string> TakePackets(StringBuilder received)
        {
            var packets = new List<string>();
            string text = received.ToString();
            int start, end = -1;
            while ((start = text.IndexOf('[', end + 1)) >= 0 && (end = text.IndexOf(']', start)) >= 0)
            {
                packets.Add(text[start..(end + 1)]);
            }
            int consumed = packets.Count == 0 ? 0 : text.LastIndexOf(']') + 1;
            received.Remove(0, consumed);
            return packets;
        }

        public void Dispose()
        {
            tcp.Stop();
            udp.Dispose();
        }
    }
}
