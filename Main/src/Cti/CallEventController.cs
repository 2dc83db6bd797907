using System;
using System.Collections.Generic;
using Cti;

namespace Main.Cti
{
    /// <summary>
    /// Drops the repeats of one call: a device that reports the same call again (each ring, or
    /// after reconnecting) within DuplicateSeconds of its last report gives one pop-up, however
    /// long it keeps ringing.
    /// </summary>
    public class CallEventController
    {
        private const int DuplicateSeconds = 10;

        private readonly Dictionary<string, DateTime> _lastEvents = new Dictionary<string, DateTime>();
        private readonly object _lock = new object();

        public bool IsAvailableEvent(string portOrHostName, TelInfo telInfo) => IsAvailableEvent(portOrHostName, telInfo, DateTime.Now);

        internal bool IsAvailableEvent(string portOrHostName, TelInfo telInfo, DateTime now)
        {
            var key = string.Join("\t", portOrHostName, (int)telInfo.CtiType, telInfo.TelNo, telInfo.TelNoTo, telInfo.TelPort, telInfo.CallType);
            lock (_lock)
            {
                var isRepeat = _lastEvents.TryGetValue(key, out var last) && now - last < TimeSpan.FromSeconds(DuplicateSeconds);
                _lastEvents[key] = now;
                return !isRepeat;
            }
        }
    }
}
