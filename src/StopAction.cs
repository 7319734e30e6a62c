using System.Collections.Generic;
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Removes media from an output surface, or stops all output media at once
    /// (commands 6, 7 and 8).
    /// </summary>
    [PluginActionId("obravia.stop")]
    public class StopAction : LaunchpadActionBase<StopAction.StopSettings>
    {
        public class StopSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "stopTarget0")]
            public string Target { get; set; } = "6";

            [JsonProperty(PropertyName = "surfaceName0")]
            public string SurfaceName { get; set; } = "";

            [JsonProperty(PropertyName = "layer0")]
            public string Layer { get; set; } = "BG";

            [JsonProperty(PropertyName = "allSurfaces0")]
            public bool AllSurfaces { get; set; } = true;
        }

        public StopAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        // Falls back to _ALL_ when the surface name is left blank or "all surfaces" is ticked.
        private string SurfaceName =>
            (settings.AllSurfaces || string.IsNullOrWhiteSpace(settings.SurfaceName))
                ? LaunchpadPacket.ALL_SURFACES
                : settings.SurfaceName.Trim();

        protected override string BuildPacket()
        {
            // Any unrecognised target falls to command 6.
            switch (settings.Target)
            {
                case "7":
                    return LaunchpadPacket.BuildTrailing(
                        '7', SurfaceName, settings.Layer);

                case "8":
                    // Command 8 carries no fields, so it stops everything regardless of surface or
                    // layer.
                    return LaunchpadPacket.Build('8');

                // "all" sends command 6 first. Commands 7 and 8 follow from BuildFollowUpPackets.
                case "all":
                    return LaunchpadPacket.BuildTrailing(
                        '6', SurfaceName, settings.Layer);

                default:
                    return LaunchpadPacket.BuildTrailing(
                        '6', SurfaceName, settings.Layer);
            }
        }

        /// <summary>
        /// The "all" target takes three packets: command 6, then command 7 for the same
        /// surface and layer, then command 8.
        /// </summary>
        protected override IEnumerable<string> BuildFollowUpPackets()
        {
            // Every target except "all" is a single packet.
            if (settings.Target != "all")
                yield break;

            yield return LaunchpadPacket.BuildTrailing(
                '7', SurfaceName, settings.Layer);
            yield return LaunchpadPacket.Build('8');
        }
    }
}
