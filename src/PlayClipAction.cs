/*
 * Assembles a command-0 packet for a clip. It first requires both a file name and an output
 * surface, then lists the trimmed file name and surface, the layer, the transition and three flags
 * (loop, auto-close and an auto-play that is always on). It adds the resize keyword at the end
 * only when one is given.
 */
using System;
using System.Collections.Generic;
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Plays a media clip on a chosen output surface (command 0).
    /// </summary>
    [PluginActionId("obravia.playclip")]
    public class PlayClipAction : LaunchpadActionBase<PlayClipAction.PlayClipSettings>
    {
        public class PlayClipSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "fileName0")]
            public string FileName { get; set; } = "";

            /// <summary>
            /// Empty by default, so a newly placed button logs an error and builds no packet until
            /// a surface is entered.
            /// </summary>
            [JsonProperty(PropertyName = "surfaceIndex0")]
            public string Surface { get; set; } = "";

            [JsonProperty(PropertyName = "layer0")]
            public string Layer { get; set; } = "BG";

            [JsonProperty(PropertyName = "transition0")]
            public string Transition { get; set; } = "CUT";

            [JsonProperty(PropertyName = "loop0")]
            public bool Loop { get; set; }

            [JsonProperty(PropertyName = "autoClose0")]
            public bool AutoClose { get; set; } = true;

            /// <summary>
            /// Optional resize keyword. Empty leaves it out of the packet.
            /// </summary>
            [JsonProperty(PropertyName = "resize0")]
            public string Resize { get; set; } = "";
        }

        // A clip is always sent playing.
        private const bool ALWAYS_AUTO_PLAY = true;

        public PlayClipAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            if (string.IsNullOrWhiteSpace(settings.FileName))
            {
                LogError("No file name configured for this button.");
                return null;
            }

            // The file name is checked first, so when both are missing only the file-name error is
            // logged.
            if (string.IsNullOrWhiteSpace(settings.Surface))
            {
                LogError("No output surface configured for this button.");
                return null;
            }

            // The list order is the packet field order; the three flags are converted by
            // LaunchpadPacket.Bool.
            var fields = new List<object>
            {
                settings.FileName.Trim(),
                settings.Surface.Trim(),
                settings.Layer,
                settings.Transition,
                LaunchpadPacket.Bool(settings.Loop),
                LaunchpadPacket.Bool(settings.AutoClose),
                LaunchpadPacket.Bool(ALWAYS_AUTO_PLAY)
            };

            // RESIZE is an optional trailing field, so it is only written when set.
            if (!String.IsNullOrEmpty(settings.Resize))
                fields.Add(settings.Resize);

            // With Resize set, for example to "S", the array holds eight fields instead of seven.
            // A Resize of only spaces is still added, since just null or empty is tested.
            return LaunchpadPacket.BuildTrailing('0', fields.ToArray());
        }
    }
}
