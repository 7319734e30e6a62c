/*
 * Turns a press into a command-2 packet built with BuildTrailing: the trimmed audio file name,
 * then the fade flag, then the loop flag, each flag converted by LaunchpadPacket.Bool.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Plays an audio file, optionally faded in and looped (command 2).
    /// </summary>
    [PluginActionId("obravia.playaudio")]
    public class PlayAudioAction : LaunchpadActionBase<PlayAudioAction.PlayAudioSettings>
    {
        public class PlayAudioSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "fileName0")]
            public string FileName { get; set; } = "";

            [JsonProperty(PropertyName = "fade0")]
            public bool Fade { get; set; }

            [JsonProperty(PropertyName = "loop0")]
            public bool Loop { get; set; }
        }

        public PlayAudioAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            // A null, empty or whitespace-only file name logs an error and returns null instead of
            // a packet, so no command 2 with an empty file field is built.
            if (string.IsNullOrWhiteSpace(settings.FileName))
            {
                LogError("No audio file configured for this button.");
                return null;
            }

            return LaunchpadPacket.BuildTrailing(
                '2',
                settings.FileName.Trim(),
                LaunchpadPacket.Bool(settings.Fade),
                LaunchpadPacket.Bool(settings.Loop));
        }
    }
}
