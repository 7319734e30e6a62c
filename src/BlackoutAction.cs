using BarRaider.SdTools;

namespace CommandSender
{
    /// <summary>
    /// Puts the Launchpad into blackout by sending the blackout brightness mode.
    /// </summary>
    [PluginActionId("obravia.blackout")]
    public class BlackoutAction : LaunchpadActionBase<LaunchpadSettings>
    {
        /// <summary>
        /// Blackout uses the same 'Q' brightness command as the preset action, pinned to mode "3".
        /// </summary>
        private const string BLACKOUT_MODE = "3";

        public BlackoutAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            return LaunchpadPacket.Build('Q', BLACKOUT_MODE);
        }
    }
}
