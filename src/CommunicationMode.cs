using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CommandSender
{
    /// <summary>
    /// How a button's packets reach the device. Stored in the settings by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommunicationMode
    {
        Tcp,
        Udp
    }
}
