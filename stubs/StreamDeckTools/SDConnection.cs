// Stand-in for the StreamDeck-Tools library (NuGet does not serve it): one key's link to the
// Stream Deck application, and SDWrapper, which runs the plugin over the protocol in
// ../shared/STREAMDECK.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    public class SDConnection
    {
        private readonly JsonSocket socket;
        private readonly string action;
        private readonly string context;

        internal SDConnection(JsonSocket socket, string action, string context)
        {
            this.socket = socket;
            this.action = action;
            this.context = context;
        }

        public event EventHandler<SDEventReceivedEventArgs<SendToPlugin>> OnSendToPlugin;
        public event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidAppear>> OnPropertyInspectorDidAppear;
        public event EventHandler<SDEventReceivedEventArgs<TitleParametersDidChange>> OnTitleParametersDidChange;

        public Task SetSettingsAsync(JObject settings) => SendAsync("setSettings", settings);

        public Task SetStateAsync(uint state) => SendAsync("setState", new JObject { ["state"] = state });

        public Task SetTitleAsync(string title) => SendAsync("setTitle", new JObject { ["title"] = title });

        public Task SendToPropertyInspectorAsync(JObject payload) => SendAsync("sendToPropertyInspector", payload);

        private Task SendAsync(string eventName, JObject payload)
        {
            return socket.SendAsync(new JObject
            {
                ["event"] = eventName,
                ["action"] = action,
                ["context"] = context,
                ["payload"] = payload
            });
        }

        /// <summary>Raises the event of this key that the application sent, if it is one of them.</summary>
        internal void Raise(string eventName, JObject message)
        {
            switch (eventName)
            {
                case "sendToPlugin":
                    OnSendToPlugin?.Invoke(this, new SDEventReceivedEventArgs<SendToPlugin>(message.ToObject<SendToPlugin>()));
                    break;
                case "propertyInspectorDidAppear":
                    // The event arguments hold an empty PropertyInspectorDidAppear, not the
                    // action, context and device from the message, which the library fills in.
                    OnPropertyInspectorDidAppear?.Invoke(this, new SDEventReceivedEventArgs<PropertyInspectorDidAppear>(new PropertyInspectorDidAppear()));
                    break;
                case "titleParametersDidChange":
                    OnTitleParametersDidChange?.Invoke(this, new SDEventReceivedEventArgs<TitleParametersDidChange>(message.ToObject<TitleParametersDidChange>()));
                    break;
            }
        }
    }

    public static class SDWrapper
    {
        /// <summary>
        /// Connects to the application named by the arguments, registers, serves the keys of every
        /// [PluginActionId] class of the program, and returns when the application closes the socket.
        /// </summary>
        public static void Run(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }

            Dictionary<string, Type> actionTypes = Assembly.GetEntryAssembly().GetTypes()
                .Where(type => type.GetCustomAttribute<PluginActionId>() != null)
                .ToDictionary(type => type.GetCustomAttribute<PluginActionId>().ActionId);

            using var client = new ClientWebSocket();
            client.ConnectAsync(new Uri("ws://127.0.0.1:" + options["port"]), CancellationToken.None).Wait();
            var socket = new JsonSocket(client);
            socket.SendAsync(new JObject { ["event"] = options["registerEvent"], ["uuid"] = options["pluginUUID"] }).Wait();

            var keys = new Dictionary<string, KeypadBase>();
            using var ticks = new Timer(_ => Each(keys, key => key.OnTick()), null, 1000, 1000);

            JObject message;
            while ((message = socket.ReceiveAsync().Result) != null)
            {
                lock (keys)
                {
                    try
                    {
                        Dispatch(socket, actionTypes, keys, message);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(TracingLevel.ERROR, $"{message["event"]} failed: {ex.GetBaseException().Message}");
                    }
                }
            }

            Each(keys, key => key.Dispose());
        }

        private static void Each(Dictionary<string, KeypadBase> keys, Action<KeypadBase> call)
        {
            lock (keys)
            {
                foreach (KeypadBase key in keys.Values)
                {
                    try
                    {
                        call(key);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(TracingLevel.ERROR, key.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        private static void Dispatch(JsonSocket socket, Dictionary<string, Type> actionTypes, Dictionary<string, KeypadBase> keys, JObject message)
        {
            string eventName = (string)message["event"];
            string context = (string)message["context"] ?? "";
            JObject payload = message["payload"] as JObject ?? new JObject();

            if (eventName == "willAppear")
            {
                string action = (string)message["action"];
                if (!keys.ContainsKey(context) && actionTypes.TryGetValue(action ?? "", out Type type))
                {
                    var connection = new SDConnection(socket, action, context);
                    keys[context] = (KeypadBase)Activator.CreateInstance(type, connection, payload.ToObject<InitialPayload>());
                }
                return;
            }

            if (eventName == "didReceiveGlobalSettings")
            {
                foreach (KeypadBase each in keys.Values)
                {
                    // Each key gets an empty payload here, unlike the library, which passes on the
                    // global settings the message carries.
                    each.ReceivedGlobalSettings(new ReceivedGlobalSettingsPayload());
                }
                return;
            }

            if (!keys.TryGetValue(context, out KeypadBase key))
            {
                return;
            }

            switch (eventName)
            {
                case "keyDown":
                    key.KeyPressed(payload.ToObject<KeyPayload>());
                    break;
                case "keyUp":
                    key.KeyReleased(payload.ToObject<KeyPayload>());
                    break;
                case "didReceiveSettings":
                    key.ReceivedSettings(payload.ToObject<ReceivedSettingsPayload>());
                    break;
                case "willDisappear":
                    keys.Remove(context);
                    key.Dispose();
                    break;
                default:
                    key.Connection.Raise(eventName, message);
                    break;
            }
        }
    }
}
