/*
 * Caches the reply to each device's 'H' query, keyed by the device's first address and port, so
 * any number of callers share one poll per device. GetVideoSourceState returns the cached reply at
 * once. It also starts a background query when none is running and the next attempt time has
 * passed. A successful query schedules the next one 750 ms later and a failed one 10 s later.
 * RefreshNow clears that wait, Peek and GetLastError only read the cache, and StatusChanged is
 * raised with the device key whenever a poll changes the cached reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BarRaider.SdTools;

namespace CommandSender
{
    /// <summary>
    /// Reports what a device is actually playing, shared by all buttons so
    /// one device is polled once however many buttons are pointed at it.
    /// </summary>
    internal static class LaunchpadStatusPoller
    {
        /// <summary>
        /// One cache entry per device; its fields are read and written under lockObject.
        /// </summary>
        private class DeviceStatus
        {
            /// <summary>
            /// Keeps at most one query per device in flight: it is set under the lock before
            /// RefreshAsync starts and cleared in that method's finally block.
            /// </summary>
            public bool Refreshing;
            public string Reply = "";
            public string LastError = "";

            // Failures back off so an unreachable device is not hammered.
            public DateTime NextAttemptUtc = DateTime.MinValue;
        }

        private static readonly Dictionary<string, DeviceStatus> devices = new();
        private static readonly object lockObject = new();
        /// <summary>
        /// One connection manager serves the queries for every device.
        /// </summary>
        private static readonly ConnectionManager connection = new();

        private const int REFRESH_INTERVAL_MS = 750;
        private const int FAILURE_BACKOFF_MS = 10000;

        // Quick probe timings.
        private const int FIRST_BYTE_MS = 400;
        private const int IDLE_MS = 120;

        public static string DeviceKey(string ipAddress, int port) => $"{FirstAddress(ipAddress)}::{port}";

        private static string FirstAddress(string ipAddress)
        {
            return string.IsNullOrEmpty(ipAddress) ? "" : ipAddress.Split(';')[0].Trim();
        }

        /// <summary>Last known video source state reply, "" until the device has been heard from.</summary>
        public static string GetVideoSourceState(string ipAddress, int port)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return "";
            }

            string host = FirstAddress(ipAddress);
            string key = DeviceKey(ipAddress, port);
            DeviceStatus status;
            bool startRefresh = false;

            lock (lockObject)
            {
                if (!devices.TryGetValue(key, out status))
                {
                    status = new DeviceStatus();
                    devices[key] = status;
                }

                // Callers that ask more often than every 750 ms share one poll result instead of
                // each starting a query.
                if (!status.Refreshing && DateTime.UtcNow >= status.NextAttemptUtc)
                {
                    status.Refreshing = true;
                    startRefresh = true;
                }
            }

            if (startRefresh)
            {
                // Not awaited, so the caller gets the reply from before this poll, which is "" on
                // the very first call.
                RefreshAsync(host, port, status, key);
            }

            return status.Reply;
        }

        /// <summary>
        /// What the last poll found, without attempting one.
        /// </summary>
        public static string PeekVideoSourceState(string ipAddress, int port)
        {
            lock (lockObject)
            {
                // Unlike GetVideoSourceState, this neither creates an entry nor starts a poll.
                return devices.TryGetValue(DeviceKey(ipAddress, port), out DeviceStatus status) ? status.Reply : "";
            }
        }

        /// <summary>Re-poll now and override any failure back-off.</summary>
        public static void RefreshNow(string ipAddress, int port)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return;
            }

            string host = FirstAddress(ipAddress);
            string key = DeviceKey(ipAddress, port);
            DeviceStatus status;
            bool startRefresh = false;

            lock (lockObject)
            {
                if (!devices.TryGetValue(key, out status))
                {
                    status = new DeviceStatus();
                    devices[key] = status;
                }

                // If a poll is already running, no second one starts, and the running poll's
                // result sets the next attempt time again.
                status.NextAttemptUtc = DateTime.MinValue;
                if (!status.Refreshing)
                {
                    status.Refreshing = true;
                    startRefresh = true;
                }
            }

            if (startRefresh)
            {
                RefreshAsync(host, port, status, key);
            }
        }

        /// <summary>Last poll error for this device, "" when there is none.</summary>
        public static string GetLastError(string ipAddress, int port)
        {
            if (string.IsNullOrEmpty(ipAddress))
            {
                return "";
            }

            string key = DeviceKey(ipAddress, port);

            lock (lockObject)
            {
                return devices.TryGetValue(key, out DeviceStatus status) ? status.LastError : "";
            }
        }

        /// <summary>
        /// Raised on the thread that finished the poll, with the key from DeviceKey, so listeners
        /// can compare it with their own key.
        /// </summary>
        public static event Action<string> StatusChanged;

        private static async Task RefreshAsync(string host, int port, DeviceStatus status, string key)
        {
            bool changed = false;
            try
            {
                (string reply, string error) = await connection.QueryAsync(
                    host, port, LaunchpadPacket.Build('H'),
                    firstByteMs: FIRST_BYTE_MS, idleMs: IDLE_MS);

                lock (lockObject)
                {
                    string previous = status.Reply;
                    // A null reply counts as a failure even when no error text came back.
                    if (error == null && reply != null)
                    {
                        status.Reply = reply.Trim();
                        status.LastError = "";
                        status.NextAttemptUtc = DateTime.UtcNow.AddMilliseconds(REFRESH_INTERVAL_MS);
                    }
                    else
                    {
                        status.Reply = "";
                        status.LastError = error ?? "No reply to GET_CurrentVideoSource.";
                        status.NextAttemptUtc = DateTime.UtcNow.AddMilliseconds(FAILURE_BACKOFF_MS);
                    }
                    // Compared after trimming. A failure after a reply of "SED" clears the reply
                    // to "" and counts as a change, while repeated failures do not.
                    changed = status.Reply != previous;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, "Tally poll failed: " + ex.Message);
                lock (lockObject)
                {
                    // Counts as a change only if there was a reply to clear.
                    changed = status.Reply.Length > 0;
                    status.Reply = "";
                    status.LastError = ex.Message;
                    status.NextAttemptUtc = DateTime.UtcNow.AddMilliseconds(FAILURE_BACKOFF_MS);
                }
            }
            finally
            {
                lock (lockObject)
                {
                    // Cleared on every path, so a failed or thrown poll does not block later
                    // polls.
                    status.Refreshing = false;
                }
            }

            // Raised after the lock is released, so listeners do not run while holding it.
            if (changed)
            {
                RaiseStatusChanged(key);
            }
        }

        private static void RaiseStatusChanged(string key)
        {
            try
            {
                // A throwing listener is logged here instead of escaping into the poll task.
                StatusChanged?.Invoke(key);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, "Tally listener failed: " + ex.Message);
            }
        }
    }
}
