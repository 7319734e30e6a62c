/*
 * Sends command T with the trimmed output surface name and gives the key two states.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Turns the live camera input on or off for an output surface.
    /// </summary>
    [PluginActionId("obravia.toggleliveinput")]
    public class ToggleLiveInputAction : LaunchpadActionBase<ToggleLiveInputAction.ToggleLiveSettings>
    {
        public class ToggleLiveSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "surfaceIndex0")]
            public string Surface { get; set; } = "";
        }

        /// <summary>
        /// Two key states for the toggle; BuildPacket ignores the state, so both states send the
        /// same packet.
        /// </summary>
        protected override uint StateCount => 2;

        public ToggleLiveInputAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            // A blank surface logs an error and returns null, so no T packet with an empty surface
            // is built.
            if (string.IsNullOrWhiteSpace(settings.Surface))
            {
                LogError("No output surface configured for this button.");
                return null;
            }

            return LaunchpadPacket.Build('T', settings.Surface.Trim());
        }
    }
}
