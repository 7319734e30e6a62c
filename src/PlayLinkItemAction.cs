/*
 * Sends command J with a shortcut name, after trimming it and making sure it ends in .lnk.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Launches a Windows shortcut (.lnk) by name.
    /// </summary>
    [PluginActionId("obravia.playlinkitem")]
    public class PlayLinkItemAction : LaunchpadActionBase<PlayLinkItemAction.LinkItemSettings>
    {
        private const string LINK_EXTENSION = ".lnk";

        public class LinkItemSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "linkName0")]
            public string LinkName { get; set; } = "";
        }

        public PlayLinkItemAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            // A blank name logs an error and returns null rather than producing a packet for a
            // bare ".lnk".
            if (string.IsNullOrWhiteSpace(settings.LinkName))
            {
                LogError("No link item configured for this button.");
                return null;
            }

            // Stored names may or may not carry the extension - it is added when missing.
            string linkName = settings.LinkName.Trim();
            // The test ignores case, so "Show.LNK" is kept as it is while "Show" becomes
            // "Show.lnk".
            if (!linkName.EndsWith(LINK_EXTENSION, System.StringComparison.OrdinalIgnoreCase))
                linkName += LINK_EXTENSION;

            return LaunchpadPacket.BuildTrailing('J', linkName);
        }
    }
}
