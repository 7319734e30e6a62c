/*
 * Builds one of three playlist packets, chosen by the PlaylistType string. "4" and "5" pick
 * commands 4 and 5, and any other value, including the default "3", falls back to command 3. Each
 * command takes its own subset and order of the settings, so editing one case's field list leaves
 * the others unchanged.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Plays a saved playlist, either onto an output surface (3) or as a VIDEO or MUSIC
    /// playlist (4/5).
    /// </summary>
    [PluginActionId("obravia.playplaylist")]
    public class PlayPlaylistAction : LaunchpadActionBase<PlayPlaylistAction.PlayPlaylistSettings>
    {
        public class PlayPlaylistSettings : LaunchpadSettings
        {
            /// <summary>
            /// Compared as an exact string in BuildPacket; a null or unrecognised value is treated
            /// as "3".
            /// </summary>
            [JsonProperty(PropertyName = "playlistType0")]
            public string PlaylistType { get; set; } = "3";

            [JsonProperty(PropertyName = "fileName0")]
            public string FileName { get; set; } = "";

            [JsonProperty(PropertyName = "surfaceIndex0")]
            public string SurfaceIndex { get; set; } = "0";

            [JsonProperty(PropertyName = "layer0")]
            public string Layer { get; set; } = "BG";

            [JsonProperty(PropertyName = "transition0")]
            public string Transition { get; set; } = "CUT";

            [JsonProperty(PropertyName = "loop0")]
            public bool Loop { get; set; }

            [JsonProperty(PropertyName = "autoClose0")]
            public bool AutoClose { get; set; } = true;

            /// <summary>
            /// Read only by command 3; the other two playlist commands leave it out.
            /// </summary>
            [JsonProperty(PropertyName = "resize0")]
            public string Resize { get; set; } = "S";
        }

        public PlayPlaylistAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            if (string.IsNullOrWhiteSpace(settings.FileName))
            {
                LogError("No playlist configured for this button.");
                return null;
            }

            // Trimmed once here and shared by all three cases.
            string fileName = settings.FileName.Trim();

            switch (settings.PlaylistType)
            {
                case "4":
                    // Command 4 order: file, surface, transition, loop, auto-close, layer; no
                    // resize field.
                    return LaunchpadPacket.Build(
                        '4',
                        fileName,
                        settings.SurfaceIndex,
                        settings.Transition,
                        LaunchpadPacket.Bool(settings.Loop),
                        LaunchpadPacket.Bool(settings.AutoClose),
                        settings.Layer);

                case "5":
                    // Command 5 carries no surface or layer, only file, transition, loop and
                    // auto-close.
                    return LaunchpadPacket.Build(
                        '5',
                        fileName,
                        settings.Transition,
                        LaunchpadPacket.Bool(settings.Loop),
                        LaunchpadPacket.Bool(settings.AutoClose));

                default:
                    // Command 3 puts the layer before the transition and ends with resize, and it
                    // sends no auto-close flag.
                    return LaunchpadPacket.Build(
                        '3',
                        fileName,
                        settings.SurfaceIndex,
                        settings.Layer,
                        settings.Transition,
                        LaunchpadPacket.Bool(settings.Loop),
                        settings.Resize);
            }
        }
    }
}
