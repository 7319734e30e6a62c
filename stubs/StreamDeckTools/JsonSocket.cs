// Part of the stand-ins for StreamDeck-Tools and the Stream Deck application: one WebSocket that
// carries one JSON object per text frame, as the Stream Deck protocol does.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
    internal sealed class JsonSocket
    {
        private readonly WebSocket socket;
        // A WebSocket takes one send at a time; keys, timers and relays send from several threads.
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

        public JsonSocket(WebSocket socket) { this.socket = socket; }

        public async Task SendAsync(JObject message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>The next message, or null once the socket is closed.</summary>
        public async Task<JObject> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await CloseAsync();
                        return null;
                    }
                    text.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        return JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    }
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }

        public async Task CloseAsync()
        {
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception)
            {
                // Already closed or broken: nothing is left to release.
            }
        }
    }
}
