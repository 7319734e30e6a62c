/*
 * Holds the connection target, communication mode, a state counter and an error list that each
 * action's settings type extends, read from and written to JSON under the names given in the
 * attributes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Connection settings shared by every Launchpad plugin action.
    /// </summary>
    public class LaunchpadSettings
    {
        [JsonProperty(PropertyName = "communicationMode0")]
        public CommunicationMode CommunicationMode { get; set; } = CommunicationMode.Tcp;

        [JsonProperty(PropertyName = "ipAddress0")]
        public string IPAddress { get; set; } = "127.0.0.1";

        [JsonProperty(PropertyName = "port0")]
        public int? Port { get; set; } = 1001;

        [JsonProperty(PropertyName = "currentState")]
        public int CurrentState { get; set; }

        [JsonProperty(PropertyName = "errorLog")]
        public List<string> ErrorLog { get; set; } = new List<string>();

        /// <summary>
        /// False when the address is null or empty or the port is null; an address of only spaces
        /// still counts as set.
        /// </summary>
        [JsonIgnore]
        public bool HasTarget => !string.IsNullOrEmpty(IPAddress) && Port.HasValue;
    }
}
