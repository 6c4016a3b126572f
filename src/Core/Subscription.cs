using System;

namespace FeiTi.Core {
    public class Subscription {
        /// <summary>
        /// The id is the first 8 hex characters of a new GUID.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string Url = "";
        public string Name = "";          // display name (tag), editable
        public long UpdatedAt;            // unix seconds
        // Panel info from "subscription-userinfo": used / total bytes, expire unixtime
        public long Used, Total, Expire;
        public int Count;
        public int IntervalHours;          // 0 = Auto-update off for this subscription
        public long RefreshSeconds {
            get {
                // An interval of 0 or less still yields 2 hours here. Callers must check
                // IntervalHours to know whether auto-update is off.
                if (IntervalHours <= 0) return 7200;
                // The interval is clamped to between 30 minutes and 12 hours. For example, 24 h
                // gives 43200 s.
                return Math.Max(30 * 60L, Math.Min(12 * 3600L, IntervalHours * 3600L));
            }
        }
    }
}
