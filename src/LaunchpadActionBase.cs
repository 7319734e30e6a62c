/*
 * Sends one or more text packets to a configured address when the key is pressed, and can also
 * step the key through several display states. Subclasses supply the packet text, and this class
 * handles key timing, sending, stored settings and Property Inspector traffic. With LongPressMs at
 * zero or below, a press fires on key-down. Otherwise the release or a one-shot timer decides
 * between FirePress and OnLongPress. The shared settings object also holds the error log and the
 * current state, and SaveSettings persists all of them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json.Linq;

namespace CommandSender
{
    /// <summary>
    /// Common behaviour for the Launchpad/ENGAGE actions: address+port settings,
    /// sending UDP/TCP commands, optional follow-up packets and optional stateful buttons.
    ///
    /// Subclasses describe the packet to build from their own settings and nothing else.
    /// </summary>
    public abstract class LaunchpadActionBase<TSettings> : KeypadBase
        where TSettings : LaunchpadSettings, new()
    {
        /// <summary>
        /// Loaded in the constructor and then updated field by field by ReceivedSettings, never
        /// replaced.
        /// </summary>
        protected TSettings settings;
        /// <summary>
        /// Created in the constructor, used for every send and list query, and disposed in Dispose.
        /// </summary>
        private readonly ConnectionManager connectionManager;
        /// <summary>
        /// Null until the first push, so the first PushState call on a stateful key always sends a
        /// state.
        /// </summary>
        private uint? lastPushedState;

        // -----------------------------------------------------------------
        // Hooks
        // -----------------------------------------------------------------

        /// <summary>The packet sent when the button is pressed.</summary>
        protected abstract string BuildPacket();

        /// <summary>Packets sent afterwards, in order. Empty strings are skipped.</summary>
        protected virtual IEnumerable<string> BuildFollowUpPackets() => Array.Empty<string>();

        /// <summary>Called after settings have been applied from the Property Inspector.</summary>
        protected virtual void OnSettingsChanged() { }

        /// <summary>Called after all packets of a press have been sent.</summary>
        protected virtual void OnPressCompleted(bool sent) { }

        /// <summary>Number of states the key can switch between (1 = stateless).</summary>
        protected virtual uint StateCount => 1;

        /// <summary>Advance the key to its next state after a successful press.</summary>
        protected virtual bool AdvanceStateOnPress => StateCount > 1;

        // -----------------------------------------------------------------
        // Helpers for subclasses
        // -----------------------------------------------------------------

        protected uint CurrentState => (uint)Math.Max(0, settings.CurrentState);
        /// <summary>
        /// With StateCount 3 and CurrentState 2 this gives (2 + 1) % 3 = 0; a stateless key always
        /// gets 0.
        /// </summary>
        protected uint NextState => StateCount > 1 ? (CurrentState + 1) % StateCount : 0;

        // -----------------------------------------------------------------

        // Long-press support. LongPressMs == 0 (the default) fires the
        // press immediately on key-down; > 0 defers it and fires OnLongPress instead
        // if the key is held that long, or plain press on release if it isn't.
        private readonly object longPressLock = new object();
        /// <summary>
        /// Replaced on each key-down, and disposed on release or in Dispose.
        /// </summary>
        private System.Threading.Timer longPressTimer;
        /// <summary>
        /// Set once the timer has chosen OnLongPress, so that the following release does not also
        /// fire a plain press.
        /// </summary>
        private bool longPressFired;
        /// <summary>
        /// True only between a deferred key-down and its release; KeyReleased and the timer
        /// callback both check it under the lock.
        /// </summary>
        private bool pressDeferred;

        protected virtual int LongPressMs => 0;
        /// <summary>
        /// The default does nothing, so a long hold on a subclass that sets only LongPressMs sends
        /// no packet.
        /// </summary>
        protected virtual void OnLongPress() { }

        protected LaunchpadActionBase(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
            // Missing or empty stored settings mean the key starts from the defaults of its
            // settings type.
            if (payload.Settings == null || payload.Settings.Count == 0)
            {
                settings = new TSettings();
            }
            else
            {
                settings = payload.Settings.ToObject<TSettings>() ?? new TSettings();
            }

            // LogError inserts into this list, so it must exist before any error can be logged.
            if (settings.ErrorLog == null)
            {
                settings.ErrorLog = new List<string>();
            }

            // A stored state outside 0..StateCount-1, such as 3 on a two-state key, is reset to
            // the first state.
            if (settings.CurrentState >= StateCount)
            {
                settings.CurrentState = 0;
            }

            connectionManager = new ConnectionManager();

            Connection.OnPropertyInspectorDidAppear += (s, e) => { SendErrorLogToPropertyInspector(); };
            Connection.OnSendToPlugin += Connection_OnSendToPlugin;
        }

        public override void KeyPressed(KeyPayload payload)
        {
            Logger.Instance.LogMessage(TracingLevel.INFO, GetType().Name + " Key Pressed");

            // Buttons that are part of a multi-action keep their plain behaviour.
            int holdMs = payload.IsInMultiAction ? 0 : LongPressMs;

            // Every key-down drops any timer left over from an earlier press before deciding
            // again.
            lock (longPressLock)
            {
                longPressFired = false;
                longPressTimer?.Dispose();
                longPressTimer = null;
                pressDeferred = holdMs > 0;

                if (pressDeferred)
                {
                    // Runs once after holdMs and never repeats, because the period is
                    // Timeout.Infinite.
                    longPressTimer = new System.Threading.Timer(_ => LongPressElapsed(), null, holdMs, System.Threading.Timeout.Infinite);
                }
            }

            if (holdMs <= 0)
            {
                FirePress();
            }
        }

        public override void KeyReleased(KeyPayload payload)
        {
            bool fireNow;

            lock (longPressLock)
            {
                // A press that already fired on key-down leaves nothing to do on release.
                if (!pressDeferred)
                {
                    return;
                }
                pressDeferred = false;
                longPressTimer?.Dispose();
                longPressTimer = null;
                // With LongPressMs 500, a release at 200 ms disposes the timer and sends a plain
                // press. A release at 600 ms finds that OnLongPress has already run and sends
                // nothing.
                fireNow = !longPressFired;
            }

            if (fireNow)
            {
                FirePress();
            }
        }

        private void LongPressElapsed()
        {
            lock (longPressLock)
            {
                // A callback that arrives after the release or after Dispose finds pressDeferred
                // false and does nothing.
                if (!pressDeferred)
                {
                    return;
                }
                longPressFired = true;
            }

            try
            {
                // Runs on a timer thread outside the lock, so exceptions are caught and logged
                // here.
                OnLongPress();
            }
            catch (Exception ex)
            {
                LogError("Long press failed: " + ex.Message);
            }
        }

        private void FirePress()
        {
            if (!settings.HasTarget)
            {
                LogError("No IP address or port configured for this button.");
                return;
            }

            string packet = BuildPacket();
            // An empty main packet ends the press: no follow-ups are sent and OnPressCompleted is
            // not called.
            if (string.IsNullOrEmpty(packet))
            {
                return;
            }

            bool allSent = Send(packet);

            foreach (string followUp in BuildFollowUpPackets())
            {
                if (!string.IsNullOrEmpty(followUp))
                {
                    // The & operator still evaluates Send, so later follow-ups go out even after
                    // an earlier one failed, and the press then counts as failed.
                    allSent &= Send(followUp);
                }
            }

            OnPressCompleted(allSent);

            // On a two-state key at state 1, a fully successful press stores, shows and saves
            // state 0; any failed send leaves the state unchanged.
            if (allSent && AdvanceStateOnPress && StateCount > 1)
            {
                settings.CurrentState = (int)NextState;
                PushState();
                SaveSettings();
            }
        }

        /// <summary>
        /// Re-applies the key state on each tick, so the display follows CurrentState changes made
        /// outside a press.
        /// </summary>
        public override void OnTick()
        {
            PushState();
        }

        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            try
            {
                // A failure here is logged, and the clamping, saving and notifications below still
                // run.
                Tools.AutoPopulateSettings(settings, payload.Settings);
            }
            catch (Exception ex)
            {
                LogError("Could not apply settings: " + ex.Message);
            }

            // The same range rule as in the constructor, because the Property Inspector may send
            // any state number.
            if (settings.CurrentState >= StateCount)
            {
                settings.CurrentState = 0;
            }

            SaveSettings();
            OnSettingsChanged();
            SendErrorLogToPropertyInspector();
        }

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            // The plugin does not use global settings.
        }

        /// <summary>
        /// Cancels a pending long press and its timer before releasing the connection manager.
        /// </summary>
        public override void Dispose()
        {
            Logger.Instance.LogMessage(TracingLevel.INFO, GetType().Name + " disposed");
            lock (longPressLock)
            {
                pressDeferred = false;
                longPressTimer?.Dispose();
                longPressTimer = null;
            }
            connectionManager.Dispose();
        }

        // -----------------------------------------------------------------
        // Sending
        // -----------------------------------------------------------------

        protected bool Send(string packet)
        {
            // Returns false without sending or logging when there is no target or nothing to send.
            if (!settings.HasTarget || string.IsNullOrEmpty(packet))
            {
                return false;
            }

            (bool success, List<string> errors) = connectionManager.SendMessage(
                settings.CommunicationMode,
                settings.IPAddress,
                settings.Port.Value,
                packet,
                useNewLine: true);

            if (!success)
            {
                foreach (string error in errors)
                {
                    LogError(error);
                }

                // Saves so that the errors just logged are stored with the rest of the settings.
                SaveSettings();
            }

            return success;
        }

        // -----------------------------------------------------------------
        // Property Inspector traffic
        // -----------------------------------------------------------------

        private void Connection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> args)
        {
            JObject payload = args.Event.Payload;

            // The flag only counts when its value is the string "clearErrorLog" itself.
            if (payload.TryGetValue("clearErrorLog", out JToken cleared) && cleared.ToString() == "clearErrorLog")
            {
                settings.ErrorLog.Clear();
                SaveSettings();
                SendErrorLogToPropertyInspector();
                return;
            }

            // The Property Inspector asks for a fresh identity list (surface numbers,
            // surface names, clip names, ...). Probe with TCP and reply with a sendToPropertyInspector event.
            if (payload.TryGetValue("refreshList", out JToken list))
            {
                string listKind = list.ToString();
                string targetId = payload.TryGetValue("targetId", out JToken id) ? id.ToString() : "";
                // Not awaited, so the handler returns at once; the answer reaches the Property
                // Inspector later.
                _ = RefreshListAsync(listKind, targetId);
            }
        }

        /// <summary>
        /// Every exit answers with the listKind and targetId that were asked for, plus either items
        /// or an error message.
        /// </summary>
        private async Task RefreshListAsync(string listKind, string targetId)
        {
            if (!LaunchpadQuery.TryGetCommand(listKind, out char command))
            {
                await SendListToPropertyInspector(listKind, targetId, null, $"Unknown list type \"{listKind}\".");
                return;
            }

            if (!settings.HasTarget)
            {
                await SendListToPropertyInspector(listKind, targetId, null, "Set an IP address and port first.");
                return;
            }

            if (settings.CommunicationMode != CommunicationMode.Tcp)
            {
                await SendListToPropertyInspector(listKind, targetId, null, "Reading lists from the device needs TCP.");
                return;
            }

            (string reply, string error) = await connectionManager.QueryAsync(
                settings.IPAddress,
                settings.Port.Value,
                LaunchpadPacket.Build(command),
                firstByteMs: 1500,
                idleMs: 300);

            if (error != null)
            {
                await SendListToPropertyInspector(listKind, targetId, null, error);
                return;
            }

            // A reply that parses to no items is reported as an empty list together with an
            // explanatory message.
            List<ListItem> items = LaunchpadQuery.ToListItems(listKind, reply);
            await SendListToPropertyInspector(
                listKind,
                targetId,
                items,
                items.Count == 0 ? "The device returned an empty list." : null);
        }

        /// <summary>
        /// items goes out as an empty list instead of null, so the Property Inspector always
        /// receives an array.
        /// </summary>
        private Task SendListToPropertyInspector(string listKind, string targetId, List<ListItem> items, string error)
        {
            var response = new
            {
                listKind,
                targetId,
                items = items ?? new List<ListItem>(),
                error
            };
            return Connection.SendToPropertyInspectorAsync(JObject.FromObject(response));
        }

        /// <summary>
        /// Keeps at most 50 timestamped entries, newest first, and pushes each new entry to the
        /// Property Inspector. It does not save the settings itself.
        /// </summary>
        protected void LogError(string message)
        {
            const int MAX_ERROR_LOG_ENTRIES = 50;

            string entry = $"{DateTime.Now:HH:mm:ss} - {message}";
            Logger.Instance.LogMessage(TracingLevel.ERROR, GetType().Name + ": " + entry);

            // With 50 entries already stored, the new entry goes to index 0 and the oldest one at
            // the end is removed.
            settings.ErrorLog.Insert(0, entry);
            while (settings.ErrorLog.Count > MAX_ERROR_LOG_ENTRIES)
            {
                settings.ErrorLog.RemoveAt(settings.ErrorLog.Count - 1);
            }

            Connection.SendToPropertyInspectorAsync(JObject.FromObject(new
            {
                errorLogMessage = entry
            }));
        }

        protected void SendErrorLogToPropertyInspector()
        {
            var payload = new
            {
                errorLog = settings.ErrorLog
            };

            Connection.SendToPropertyInspectorAsync(JObject.FromObject(payload));
        }

        protected Task SaveSettings()
        {
            return Connection.SetSettingsAsync(JObject.FromObject(settings));
        }

        /// <summary>
        /// Lets a subclass show a CurrentState it changed itself without waiting for the next tick.
        /// </summary>
        protected void RefreshKeyState()
        {
            PushState();
        }

        private void PushState()
        {
            if (StateCount <= 1)
            {
                return;
            }

            uint desired = CurrentState;

            // Only re-push when the programmed state actually changed.
            if (AdvanceStateOnPress && lastPushedState == desired)
            {
                // Keys that advance on press skip re-sending an unchanged state; other stateful
                // keys are sent again on every call, including each tick.
                return;
            }

            lastPushedState = desired;
            Connection.SetStateAsync(desired);
        }
    }
}
