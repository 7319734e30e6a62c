using System;
using System.Globalization;
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;

namespace CommandSender
{
    /// <summary>
    /// Stores a value into a numbered variable, together with a description.
    ///
    /// The press mode describes what the button does on its own:
    /// - Set: every press sends the configured fixed value.
    /// - Increment/Decrement: every press steps the stored value by one.
    ///
    /// Long press optionally sends the reset value instead, or the stored value when no
    /// reset value is set.
    /// </summary>
    [PluginActionId("obravia.setvariable")]
    public class SetVariableAction : LaunchpadActionBase<SetVariableAction.SetVariableSettings>
    {
        public class SetVariableSettings : LaunchpadSettings
        {
            [JsonProperty(PropertyName = "variableNumber0")]
            public string VariableNumber { get; set; } = "0";

            [JsonProperty(PropertyName = "variableValue0")]
            public string VariableValue { get; set; } = "";

            [JsonProperty(PropertyName = "variableDescription0")]
            public string VariableDescription { get; set; } = "";

            // Set / Increment / Decrement
            [JsonProperty(PropertyName = "pressMode0")]
            public string PressMode { get; set; } = MODE_SET;

            [JsonProperty(PropertyName = "longPressReset0")]
            public bool LongPressReset { get; set; }

            // How long the hold must last before the reset is sent, milliseconds.
            [JsonProperty(PropertyName = "longPressMs0")]
            public int LongPressHoldMs { get; set; } = DEFAULT_LONG_PRESS_MS;

            [JsonProperty(PropertyName = "resetValue0")]
            public string ResetValue { get; set; } = "";

            [JsonProperty(PropertyName = "showValueOnKey0")]
            public bool ShowValueOnKey { get; set; }

            // newline: lines are stacked; space: everything on the same line.
            [JsonProperty(PropertyName = "valueSeparator0")]
            public string ValueSeparator { get; set; } = SEPARATOR_NEWLINE;

            // The key's own title (the one typed over the image) is the description; this is
            // where it goes, so it survives settings saves that would otherwise erase it.
            [JsonProperty(PropertyName = "userTitle")]
            public string UserTitle { get; set; } = "";
        }

        /// <summary>
        /// Range of the variable numbers that can be addressed.
        /// </summary>
        public const int MIN_VARIABLE_NUMBER = 0;
        /// <summary>
        /// Both bounds are inclusive, giving 65 addressable numbers, 0 through 64.
        /// </summary>
        public const int MAX_VARIABLE_NUMBER = 64;

        /// <summary>
        /// A saved hold outside 300-5000 ms is clamped. For example, 100 becomes 300 and 9000
        /// becomes 5000.
        /// </summary>
        private const int MIN_LONG_PRESS_MS = 300;
        private const int MAX_LONG_PRESS_MS = 5000;
        private const int DEFAULT_LONG_PRESS_MS = 1000;

        private const string MODE_SET = "set";
        private const string MODE_INCREMENT = "inc";
        private const string MODE_DECREMENT = "dec";

        private const string SEPARATOR_NEWLINE = "newline";
        private const string SEPARATOR_SPACE = "space";

        private const string NEWLINE = "\n";

        /// <summary>
        /// The packet packed by BuildPacket is stepped from the stored value, so the stored
        /// value is only committed once the base class reports the send went out.
        /// </summary>
        private string pendingValue;

        // Remembers what was last pushed to the key, so the TitleParametersDidChange echo of
        // the plugin's own SetTitleAsync can be told apart from an edit made in the key's
        // title dialog.
        private string lastPushedTitle;

        public SetVariableAction(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
            // Subscribed per instance and removed again in Dispose.
            Connection.OnTitleParametersDidChange += Connection_OnTitleParametersDidChange;

            // A showValueOnKey choice survives across plugin restarts in the saved settings,
            // so it has to be re-asserted on appear.
            if (settings.ShowValueOnKey)
                UpdateKeyTitle();
        }

        public override void Dispose()
        {
            Connection.OnTitleParametersDidChange -= Connection_OnTitleParametersDidChange;
            base.Dispose();
        }

        /// <summary>
        /// This is 0 while long-press reset is off; otherwise it is the saved hold, clamped.
        /// </summary>
        protected override int LongPressMs =>
            settings != null && settings.LongPressReset
                ? Math.Clamp(settings.LongPressHoldMs, MIN_LONG_PRESS_MS, MAX_LONG_PRESS_MS)
                : 0;

        protected override string BuildPacket()
        {
            // Cleared first so that a failed build leaves no stale value for OnPressCompleted to
            // commit.
            pendingValue = null;

            if (!TryGetVariableNumber(out int number))
                return null;

            string value;
            switch (settings.PressMode)
            {
                case MODE_INCREMENT:
                    if (!TryStep(1, out value))
                        return null;
                    break;

                case MODE_DECREMENT:
                    if (!TryStep(-1, out value))
                        return null;
                    break;

                // Set mode, and any unrecognised mode, sends the fixed value without setting
                // pendingValue, so nothing is saved after the press.
                default:
                    value = settings.VariableValue ?? "";
                    break;
            }

            return BuildSetVariable(number, value);
        }

        protected override void OnPressCompleted(bool sent)
        {
            // A press that was not sent leaves the stored value unchanged, so the next press steps
            // from the same number again.
            if (sent && pendingValue != null)
            {
                settings.VariableValue = pendingValue;
                // Persist: the saved value is what every later press steps from.
                SaveSettings();
                UpdateKeyTitle();
            }
            pendingValue = null;
        }

        protected override void OnLongPress()
        {
            if (!TryGetVariableNumber(out int number))
                return;

            // No explicit reset value means "use the value that was already stored".
            string reset = string.IsNullOrEmpty(settings.ResetValue)
                ? (settings.VariableValue ?? "")
                : settings.ResetValue;

            string packet = BuildSetVariable(number, reset);
            if (packet == null)
                return;

            // The stored value and the title change only after a successful send.
            if (Send(packet))
            {
                settings.VariableValue = reset;
                SaveSettings();
                UpdateKeyTitle();
            }
        }

        protected override void OnSettingsChanged()
        {
            UpdateKeyTitle();
        }

        // Keeps the key title in step with the stored value. Only runs while the option is
        // on, and only ever touches the key title - never the image.
        public override void OnTick()
        {
            base.OnTick();
            if (settings.ShowValueOnKey)
                UpdateKeyTitle();
        }

        private void Connection_OnTitleParametersDidChange(
            object sender,
            SDEventReceivedEventArgs<TitleParametersDidChange> args)
        {
            string title = args.Event?.Payload?.Title ?? "";

            // Echo of the plugin's own SetTitleAsync, or already the description we composed.
            if (title == lastPushedTitle || title == BuildKeyTitle())
                return;

            // A title typed in the key's dialog becomes the description part of the composed
            // title.
            settings.UserTitle = title;
            SaveSettings();
            UpdateKeyTitle();
        }

        private string BuildSetVariable(int number, string value)
        {
            string description = settings.VariableDescription ?? "";

            // These characters cannot be escaped in the packet.
            if (!IsPacketSafe(value, "value") || !IsPacketSafe(description, "description"))
                return null;

            return LaunchpadPacket.BuildTrailing(
                'P', number, value, description);
        }

        private bool IsPacketSafe(string text, string fieldName)
        {
            // Any one of these characters blocks the whole packet. For example, the value "a*b"
            // sends nothing.
            if (text.IndexOf(LaunchpadPacket.DLM) >= 0 || text.IndexOf(LaunchpadPacket.STX) >= 0 || text.IndexOf(LaunchpadPacket.ETX) >= 0)
            {
                LogError($"The variable {fieldName} cannot contain {LaunchpadPacket.DLM}, {LaunchpadPacket.STX} or {LaunchpadPacket.ETX} - the protocol has no way to escape them.");
                return false;
            }
            return true;
        }

        private bool TryGetVariableNumber(out int number)
        {
            string raw = (settings.VariableNumber ?? "").Trim();
            // Parsed with the invariant culture after trimming. "7" passes, while "65" or "x" logs
            // and fails.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                || number < MIN_VARIABLE_NUMBER || number > MAX_VARIABLE_NUMBER)
            {
                LogError($"Variable number must be {MIN_VARIABLE_NUMBER}-{MAX_VARIABLE_NUMBER}, not \"{raw}\".");
                // Assigned only because an out parameter must be set; callers stop on false.
                number = MIN_VARIABLE_NUMBER;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Steps the stored value by the given delta. An empty value starts at 0, so
        /// the first press of an otherwise never-touched button still does something.
        /// </summary>
        private bool TryStep(int delta, out string stepped)
        {
            stepped = null;

            string raw = (settings.VariableValue ?? "").Trim();
            // An empty value counts as 0, so the first Increment sends "1" and the first Decrement
            // sends "-1".
            if (raw.Length == 0)
                raw = "0";

            // Decimal keeps a value such as -0.5 stepping cleanly without drifting.
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal current))
            {
                LogError($"Cannot step \"{raw}\" - Increment and Decrement need a numeric value.");
                return false;
            }

            stepped = (current + delta).ToString(CultureInfo.InvariantCulture);
            // Held here and written to the settings only once OnPressCompleted reports the send.
            pendingValue = stepped;
            return true;
        }

        /// <summary>
        /// Shows the stored value on the key, composed with the key's own title, while
        /// showValueOnKey is on. Otherwise the title is cleared.
        /// </summary>
        private void UpdateKeyTitle()
        {
            if (!settings.ShowValueOnKey)
            {
                // Forgetting the last title means the next echo is treated as a user edit unless
                // it matches the composed title.
                lastPushedTitle = null;
                Connection.SetTitleAsync(null);
                return;
            }

            string title = BuildKeyTitle();
            // Recorded before pushing so the echoed TitleParametersDidChange matches and is
            // ignored.
            lastPushedTitle = title;
            Connection.SetTitleAsync(title);
        }

        /// <summary>
        /// The title to show on the key: the key's own title (the button's description) with
        /// the stored value appended, so the value never replaces what the picture means.
        /// </summary>
        private string BuildKeyTitle()
        {
            string user = settings.UserTitle ?? "";
            string value = settings.VariableValue ?? "";
            // If either part is empty the other is shown alone, and if both are empty the title is
            // "".
            if (user.Length == 0)
                return value;
            if (value.Length == 0)
                return user;

            // Any separator other than "space" uses a newline. For example, "Score" and "3" give
            // "Score\n3".
            string separator = settings.ValueSeparator == SEPARATOR_SPACE ? " " : NEWLINE;
            return user + separator + value;
        }
    }
}
