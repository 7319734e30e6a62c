using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LaunchpadDevice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckHost;
using Xunit;

namespace CommandSender.Tests
{
    /// <summary>
    /// The built plugin, started and driven by the Stream Deck host stand-in, sending to the device
    /// stand-in on a loopback port. Every key is appeared as context "k".
    /// </summary>
    public sealed class Rig : IDisposable
    {
        private static readonly string PluginFolder = typeof(Rig).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "PluginFolder").Value;

        private readonly List<JObject> messages = new();
        private readonly List<string> packets = new();
        private int messagesRead;
        private int packetsRead;
        private readonly Device device;
        private readonly Host host;

        public Rig(Dictionary<string, string> replies = null)
        {
            Port = FreePort();
            device = new Device(Port, Port, replies ?? new Dictionary<string, string>(), packet => Add(packets, packet));
            host = new Host(PluginFolder, FreePort(), line =>
            {
                if (!line.StartsWith("#"))
                {
                    Add(messages, JObject.Parse(line));
                }
            });
            host.StartAsync().Wait();
        }

        /// <summary>The device's port.</summary>
        public int Port { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Run(params string[] lines)
        {
            foreach (string line in lines)
            {
                host.RunAsync(line).Wait();
            }
        }

        /// <summary>Shows key "k" with the device as its target, changed by the given settings.</summary>
        public void Appear(string action, object settings = null, string command = "appear")
        {
            Run($"{command} {action} k {Target(settings)}");
        }

        /// <summary>Saves key "k"'s settings as its Property Inspector does.</summary>
        public void Settings(object settings)
        {
            Run("settings k " + Target(settings));
        }

        private string Target(object settings)
        {
            var json = new JObject { ["ipAddress0"] = "127.0.0.1", ["port0"] = Port };
            if (settings != null)
            {
                json.Merge(settings is string text ? JObject.Parse(text) : JObject.FromObject(settings),
                    new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
            }
            return json.ToString(Formatting.None);
        }

        /// <summary>The next packet the device received, as "tcp [..]" or "udp [..]".</summary>
        public string Packet() => Next(packets, ref packetsRead, _ => true);

        public void NoPacket()
        {
            Thread.Sleep(300);
            lock (packets)
            {
                Assert.Equal(packetsRead, packets.Count);
            }
        }

        /// <summary>The payload of the next message of this event that the plugin sent and that matches.</summary>
        public JObject Sent(string eventName, Func<JObject, bool> match = null)
        {
            return (JObject)Next(messages, ref messagesRead,
                m => (string)m["event"] == eventName && (match == null || match((JObject)m["payload"])))["payload"];
        }

        /// <summary>The next error the plugin pushed to the Property Inspector.</summary>
        public string LoggedError()
        {
            return (string)Sent("sendToPropertyInspector", p => p["errorLogMessage"] != null)["errorLogMessage"];
        }

        private static void Add<T>(List<T> list, T item)
        {
            lock (list)
            {
                list.Add(item);
                Monitor.PulseAll(list);
            }
        }

        private static T Next<T>(List<T> list, ref int read, Func<T, bool> match)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            lock (list)
            {
                while (true)
                {
                    for (int i = read; i < list.Count; i++)
                    {
                        if (match(list[i]))
                        {
                            read = i + 1;
                            return list[i];
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "Nothing matching arrived; got: " + string.Join(" | ", list.Skip(read)));
                    Monitor.Wait(list, left);
                }
            }
        }

        public void Dispose()
        {
            host.Dispose();
            device.Dispose();
        }
    }
}
