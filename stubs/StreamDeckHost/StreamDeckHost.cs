// Stand-in for the Stream Deck application (it does not run here), doing its part of the protocol
// in ../shared/STREAMDECK.md and no more. Given the plugin folder, it listens for WebSockets on a
// port of 127.0.0.1, starts the program that the manifest's CodePath names with -port -pluginUUID
// -registerEvent -info, sends the events typed on standard input, one a line, and prints every
// message the plugin sends, one JSON line each. It serves each key's Property Inspector at
// http://127.0.0.1:PORT/pi/CONTEXT and relays between it and the plugin.
// Usage: StreamDeckHost PLUGIN-FOLDER [PORT]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreamDeckHost
{
    public sealed class Host : IDisposable
    {
        private const string DEVICE = "device1";
        /// <summary>
        /// The real Stream Deck application runs on Windows or macOS and reports its own platform,
        /// version and connected devices in -info; this stub always sends a linux platform and a
        /// single 5-by-3 device.
        /// </summary>
        private const string INFO = "{\"application\":{\"platform\":\"linux\",\"version\":\"6.0\"},\"devices\":[{\"id\":\"device1\",\"type\":0,\"size\":{\"columns\":5,\"rows\":3}}]}";

        private class Key
        {
            public string Action;
            public JObject Settings;
            public int State;
            public bool IsInMultiAction;
        }

        private readonly string folder;
        private readonly JObject manifest;
        private readonly Action<string> print;
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Key> keys = new ConcurrentDictionary<string, Key>();
        private readonly ConcurrentDictionary<string, JsonSocket> panels = new ConcurrentDictionary<string, JsonSocket>();
        private readonly TaskCompletionSource<JsonSocket> registered = new TaskCompletionSource<JsonSocket>();
        private Process plugin;

        public Host(string folder, int port, Action<string> print)
        {
            this.folder = folder;
            this.print = print;
            manifest = JObject.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            Port = port;
        }

        public int Port { get; }

        private JsonSocket Plugin => registered.Task.Result;

        public static void Main(string[] args)
        {
            using var host = new Host(args[0], args.Length > 1 ? int.Parse(args[1]) : 28196, Console.WriteLine);
            host.StartAsync().Wait();
            string line;
            while ((line = Console.ReadLine()) != null && host.RunAsync(line).Result)
            {
            }
        }

        /// <summary>Listens, starts the plugin and waits for its registration.</summary>
        public async Task StartAsync()
        {
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            _ = AcceptAsync();

            string code = Path.Combine(folder, (string)manifest["CodePath"]);
            string dll = Path.ChangeExtension(code, ".dll");
            // When a .dll sits beside the CodePath program, it is run through dotnet; the real
            // application starts the CodePath program itself.
            ProcessStartInfo start = File.Exists(dll) ? new ProcessStartInfo("dotnet") { ArgumentList = { dll } } : new ProcessStartInfo(code);
            foreach (string argument in new[] { "-port", Port.ToString(), "-pluginUUID", (string)manifest["UUID"], "-registerEvent", "registerPlugin", "-info", INFO })
            {
                start.ArgumentList.Add(argument);
            }
            plugin = Process.Start(start);

            if (await Task.WhenAny(registered.Task, Task.Delay(30000)) != registered.Task)
            {
                throw new TimeoutException("The plugin did not register.");
            }
            print("# plugin registered; panels at http://127.0.0.1:" + Port + "/pi/CONTEXT");
        }

        /// <summary>Runs one typed command; false after quit.</summary>
        public async Task<bool> RunAsync(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            string context = words.Length > 1 ? words[1] : "";
            string rest = words.Length > 2 ? words[2] : "";
            Key key;

            switch (command)
            {
                case "appear":
                case "appearmulti":
                    string[] parts = rest.Split(' ', 2);
                    key = new Key
                    {
                        Action = context,
                        Settings = parts.Length > 1 ? JObject.Parse(parts[1]) : new JObject(),
                        IsInMultiAction = command == "appearmulti"
                    };
                    keys[parts[0]] = key;
                    await SendKeyEventAsync("willAppear", parts[0], key);
                    break;
                case "down":
                case "up":
                case "disappear":
                case "piappear":
                    string eventName = command == "down" ? "keyDown" : command == "up" ? "keyUp" : command == "disappear" ? "willDisappear" : "propertyInspectorDidAppear";
                    if (keys.TryGetValue(context, out key))
                    {
                        await SendKeyEventAsync(eventName, context, key);
                    }
                    break;
                case "settings":
                    await SaveSettingsAsync(context, JObject.Parse(rest));
                    break;
                case "send":
                    await SendToPluginAsync(context, JObject.Parse(rest));
                    break;
                case "title":
                    if (keys.TryGetValue(context, out key))
                    {
                        // titleParameters is always empty here, while the real application fills
                        // it with the title's font, size, style, alignment and colour.
                        await SendKeyEventAsync("titleParametersDidChange", context, key, new JObject { ["title"] = rest, ["titleParameters"] = new JObject() });
                    }
                    break;
                case "wait":
                    await Task.Delay(int.Parse(context));
                    break;
                case "quit":
                    return false;
                case "":
                    break;
                default:
                    print("# unknown command: " + line);
                    break;
            }
            return true;
        }

        private Task SendKeyEventAsync(string eventName, string context, Key key, JObject extra = null)
        {
            // coordinates are always column 0, row 0 here, while the real application sends each
            // key's own position; every key is also placed on device1.
            var payload = new JObject
            {
                ["settings"] = key.Settings,
                ["coordinates"] = new JObject { ["column"] = 0, ["row"] = 0 },
                ["state"] = key.State,
                ["isInMultiAction"] = key.IsInMultiAction
            };
            if (extra != null)
            {
                payload.Merge(extra);
            }
            return Plugin.SendAsync(new JObject { ["event"] = eventName, ["action"] = key.Action, ["context"] = context, ["device"] = DEVICE, ["payload"] = payload });
        }

        /// <summary>Stores a key's settings, as the Property Inspector saving them, and tells the plugin.</summary>
        private async Task SaveSettingsAsync(string context, JObject settings)
        {
            if (keys.TryGetValue(context, out Key key))
            {
                key.Settings = settings;
                await SendKeyEventAsync("didReceiveSettings", context, key);
            }
        }

        private async Task SendToPluginAsync(string context, JObject payload)
        {
            if (keys.TryGetValue(context, out Key key))
            {
                await Plugin.SendAsync(new JObject { ["event"] = "sendToPlugin", ["action"] = key.Action, ["context"] = context, ["payload"] = payload });
            }
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext request;
                try
                {
                    request = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = request.Request.IsWebSocketRequest ? ServeSocketAsync(request) : Task.Run(() => ServePanel(request));
            }
        }

        /// <summary>Serves a key's Property Inspector page, connected the way the application does it.</summary>
        private void ServePanel(HttpListenerContext request)
        {
            string path = request.Request.Url.AbsolutePath;
            string context = path.StartsWith("/pi/") ? Uri.UnescapeDataString(path[4..]) : "";
            using HttpListenerResponse response = request.Response;
            if (!keys.TryGetValue(context, out Key key))
            {
                response.StatusCode = 404;
                return;
            }

            JToken action = manifest["Actions"].First(a => (string)a["UUID"] == key.Action);
            string page = File.ReadAllText(Path.Combine(folder, (string)(action["PropertyInspectorPath"] ?? manifest["PropertyInspectorPath"])));
            var actionInfo = new JObject { ["action"] = key.Action, ["context"] = context, ["device"] = DEVICE, ["payload"] = new JObject { ["settings"] = key.Settings } };
            page += $"<script>window.addEventListener('load', () => connectElgatoStreamDeckSocket({Port}, {JsonConvert.ToString(context)}, 'registerPropertyInspector', {JsonConvert.ToString(INFO)}, {JsonConvert.ToString(actionInfo.ToString(Formatting.None))}));</script>";
            byte[] body = Encoding.UTF8.GetBytes(page);
            response.ContentType = "text/html; charset=utf-8";
            response.OutputStream.Write(body);
        }

        private async Task ServeSocketAsync(HttpListenerContext request)
        {
            var socket = new JsonSocket((await request.AcceptWebSocketAsync(null)).WebSocket);
            JObject registration = await socket.ReceiveAsync();
            string uuid = (string)registration?["uuid"];
            bool isPlugin = (string)registration?["event"] == "registerPlugin";
            if (isPlugin)
            {
                registered.TrySetResult(socket);
            }
            else if (uuid != null && keys.TryGetValue(uuid, out Key key))
            {
                panels[uuid] = socket;
                await SendKeyEventAsync("propertyInspectorDidAppear", uuid, key);
            }

            JObject message;
            while ((message = await socket.ReceiveAsync()) != null)
            {
                try
                {
                    await (isPlugin ? FromPluginAsync(message) : FromPanelAsync(uuid, message));
                }
                catch (Exception ex)
                {
                    print("# " + ex.Message);
                }
            }
            panels.TryRemove(new(uuid ?? "", socket));
        }

        private async Task FromPluginAsync(JObject message)
        {
            print(message.ToString(Formatting.None));
            string context = (string)message["context"] ?? "";
            if (!keys.TryGetValue(context, out Key key))
            {
                return;
            }

            // Only these three plugin events have any effect here; others such as setTitle,
            // getSettings or setGlobalSettings are just printed, while the real application shows
            // the title and answers getSettings with didReceiveSettings.
            switch ((string)message["event"])
            {
                case "setSettings":
                    key.Settings = (JObject)message["payload"];
                    await SettingsToPanelAsync(context, key);
                    break;
                case "setState":
                    key.State = (int)message["payload"]["state"];
                    break;
                case "sendToPropertyInspector":
                    await ToPanelAsync(context, message);
                    break;
            }
        }

        private Task SettingsToPanelAsync(string context, Key key)
        {
            return ToPanelAsync(context, new JObject { ["event"] = "didReceiveSettings", ["action"] = key.Action, ["context"] = context, ["payload"] = new JObject { ["settings"] = key.Settings } });
        }

        private async Task ToPanelAsync(string context, JObject message)
        {
            if (panels.TryGetValue(context, out JsonSocket panel))
            {
                await panel.SendAsync(message);
            }
        }

        private async Task FromPanelAsync(string context, JObject message)
        {
            switch ((string)message["event"])
            {
                case "setSettings":
                    await SaveSettingsAsync(context, (JObject)message["payload"]);
                    break;
                case "sendToPlugin":
                    await SendToPluginAsync(context, (JObject)message["payload"]);
                    break;
                case "getSettings":
                    await SettingsToPanelAsync(context, keys[context]);
                    break;
            }
        }

        /// <summary>Closes the plugin's socket, so that it ends, and stops listening.</summary>
        public void Dispose()
        {
            if (registered.Task.IsCompletedSuccessfully)
            {
                Plugin.CloseAsync().Wait(2000);
            }
            if (plugin != null && !plugin.WaitForExit(5000))
            {
                plugin.Kill();
            }
            listener.Close();
        }
    }
}
