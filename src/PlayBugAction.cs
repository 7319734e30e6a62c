/*
 * Builds a command-1 packet with Build rather than BuildTrailing, from the trimmed overlay file
 * name, the surface index, the transition and the layer, in that order.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Plays an overlay (bug) on top of the output (command 1).
    /// </summary>
    [PluginActionId("obravia.playbug")]
    public class PlayBugAction : LaunchpadActionBase<PlayBugAction.PlayBugSettings>
    {
        public class PlayBugSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "fileName0")]
            public string FileName { get; set; } = "";

            /// <summary>
            /// Kept as text and sent exactly as stored, without trimming; it starts at "0".
            /// </summary>
            [JsonProperty(PropertyName = "surfaceIndex0")]
            public string SurfaceIndex { get; set; } = "0";

            [JsonProperty(PropertyName = "transition0")]
            public string Transition { get; set; } = "CUT";

            [JsonProperty(PropertyName = "layer0")]
            public string Layer { get; set; } = "FG";
        }

        public PlayBugAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            // Only the file name is checked; surface, transition and layer go into the packet as
            // stored, even if empty.
            if (string.IsNullOrWhiteSpace(settings.FileName))
            {
                LogError("No overlay file configured for this button.");
                return null;
            }

            return LaunchpadPacket.Build(
                '1',
                settings.FileName.Trim(),
                settings.SurfaceIndex,
                settings.Transition,
                settings.Layer);
        }
    }
}
