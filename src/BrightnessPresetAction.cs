using BarRaider.SdTools;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Sets the brightness to one of the preset modes.
    /// Mode can be set directly or cycled through on every press.
    /// </summary>
    [PluginActionId("obravia.brightness")]
    public class BrightnessPresetAction : LaunchpadActionBase<BrightnessPresetAction.BrightnessSettings>
    {
        public class BrightnessSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "cycleModes0")]
            public bool CycleModes { get; set; }

            // Separate from the inherited currentState so the PI's own currentState field
            // cannot silently overwrite our tracked mode when the user saves the properties panel.
            [JsonProperty(PropertyName = "brightnessMode0")]
            public string Mode { get; set; } = "1";
        }

        protected override uint StateCount => 3;

        /// <summary>
        /// Cycling is only on once settings are loaded and the cycle box is ticked; otherwise every
        /// press keeps the same state.
        /// </summary>
        protected override bool AdvanceStateOnPress => settings != null && settings.CycleModes;

        public BrightnessPresetAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
        }

        protected override string BuildPacket()
        {
            if (!settings.CycleModes)
                return LaunchpadPacket.Build('Q', settings.Mode);

            // Maps the zero-based state to the one-based mode, so state 0 sends "1" and state 2
            // sends "3".
            return LaunchpadPacket.Build('Q', NextState + 1u);
        }

        protected override void OnSettingsChanged()
        {
            // Mode value drives the state once cycling is switched off.
            if (!settings.CycleModes)
                settings.CurrentState = int.TryParse(settings.Mode, out int mode) && mode >= 1 && mode <= StateCount
                    ? mode - 1
                    : 0;
        }
    }
}
