using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenvelioCollectRawConsole
{
    // Tracks the daily Zoho API limit (error 7073). Once one call comes back with it the service stops
    // calling Zoho until 12:05 AM the next day instead of asking again on every call.
    public static class ZohoApiLimit
    {
        /// <summary>
        /// One lock guards every static field below; Persist and the database call are always made
        /// outside it so a slow write never holds up callers.
        /// </summary>
        private static readonly object Sync = new object();
        private static DateTime _blockedUntil = DateTime.MinValue;
        private static DateTime _reachedAt = DateTime.MinValue;
        private static DateTime _countDay = DateTime.MinValue;
        private static int _calls;
        private static readonly HashSet<string> Noticed = new HashSet<string>();

        // Zoho locks one API when it sees it called too often. key -> unlock time. In memory only.
        private static readonly Dictionary<string, DateTime> Locks = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // Where the service is asked to remember this across restarts.
        public static Action<string, string> Persist;
        /// <summary>
        /// Set only by Restore and cleared by Reached; FirstNotice uses it to stay quiet about a
        /// lockout carried over a restart.
        /// </summary>
        private static bool _restored;

        // The id every call made under an endpoint shares: the path after "/api/", without the query
        // string and the slashes around it.
        public static string ApiKey(string url)
        {
            string path = (url ?? "").Split('?')[0];
            int i = path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
            // Skips the five characters of "/api/"; a url without it keeps its whole path as the
            // key.
            path = i >= 0 ? path.Substring(i + 5) : path;
            return path.Trim('/');
        }

        // A body that reads as "too many calls" - Zoho is refusing for a while. The daily limit answer
        // is excluded: IsLimitResponse handles that one.
        public static bool IsThrottleResponse(string body)
        {
            // The limit check runs first so a 7073 body that also says "try after" is never
            // treated as a short throttle.
            if (string.IsNullOrEmpty(body) || IsLimitResponse(body)) return false;
            return body.StartsWith("Zoho HTTP 429", StringComparison.Ordinal)
                || body.IndexOf("threshold", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("too many request", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("try after", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("try again after", StringComparison.OrdinalIgnoreCase) >= 0
                || body.IndexOf("rate limit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The lock replaces any earlier unlock time for this api, even a later one. The full set
        /// is persisted after the lock is released.
        /// </summary>
        public static void Lock(string api, int minutes)
        {
            string text;
            lock (Sync)
            {
                Locks[api] = DateTime.Now.AddMinutes(minutes);
                text = LocksText();
            }
            Action<string, string> persist = Persist;
            if (persist == null) return;
            // A failed write is ignored: the lock still holds in memory for this process.
            try { persist("Zoho_ApiLocks", text); } catch (Exception) { }
        }

        public static bool Locked(string api, out string message)
        {
            message = null;
            lock (Sync)
            {
                DateTime until;
                if (!Locks.TryGetValue(api, out until) || DateTime.Now >= until) return false;
                message = "Zoho locked " + api + " for calling it too often; no call until " + until.ToString("HH:mm", CultureInfo.InvariantCulture) + ".";
                return true;
            }
        }

        public static void RestoreLocks(string text)
        {
            foreach (string one in (text ?? "").Split(';'))
            {
                string[] part = one.Split('|');
                DateTime until;
                // Entries that are not exactly "api|time" or whose time is not round-trip format
                // are skipped one by one, so a damaged entry does not drop the rest.
                if (part.Length != 2 || DateTime.TryParseExact(part[1], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out until) == false) continue;
                until = until.Kind == DateTimeKind.Utc ? until.ToLocalTime() : until;
                // Locks already over, or more than an hour ahead, are dropped as stale or
                // implausible.
                if (until <= DateTime.Now || until > DateTime.Now.AddHours(1)) continue;
                // A restored lock only replaces one held in memory when it runs later.
                lock (Sync) { DateTime prior; if (!Locks.TryGetValue(part[0], out prior) || prior < until) Locks[part[0]] = until; }
            }
        }

        // api|unlock time, joined with ';' - locks that have already run out are left out.
        private static string LocksText()
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, DateTime> pair in Locks)
            {
                // Expired locks are dropped here, so the stored text does not grow with old apis.
                if (pair.Value <= DateTime.Now) continue;
                parts.Add(pair.Key + "|" + pair.Value.ToString("o", CultureInfo.InvariantCulture));
            }
            return string.Join(";", parts.ToArray());
        }

        // Used to remember the limit across restarts. No-op when nothing is recorded or the recorded
        // lockout is out of date.
        public static void Restore(string blockedUntil, string reachedAt)
        {
            DateTime until;
            if (DateTime.TryParseExact(blockedUntil ?? "", "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out until) == false) return;
            until = until.Kind == DateTimeKind.Utc ? until.ToLocalTime() : until;
            // A lockout set by Reached ends at most about a day ahead, so anything more than two
            // days out is taken as bad data.
            if (until <= DateTime.Now || until > DateTime.Now.AddDays(2)) return;  // expired or too far ahead
            lock (Sync)
            {
                if (until <= _blockedUntil) return;  // already holding a later or equal lockout
                _blockedUntil = until;
                DateTime parsed;
                // Without a readable reached time the unlock time stands in for it, so Blocked
                // still has something to show.
                _reachedAt = DateTime.TryParseExact(reachedAt ?? "", "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? (parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed) : until;
                _restored = true;
            }
        }

        // "Error 7073: API limit reached." The match needs either the words or the code in the form
        // "code": 7073.
        public static bool IsLimitResponse(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            return body.IndexOf("api limit", StringComparison.OrdinalIgnoreCase) >= 0
                || System.Text.RegularExpressions.Regex.IsMatch(body, @"""code""\s*:\s*""?7073\b");
        }

        public static void Reached()
        {
            Action<string, string> persist;
            lock (Sync)
            {
                DateTime now = DateTime.Now;
                // The lockout runs to 12:05 AM the next day. When today's earlier lockout has already
                // run out and the limit is hit again, the pause is one hour.
                bool already = _blockedUntil != DateTime.MinValue && _blockedUntil.Date == now.Date && _blockedUntil <= now;
                _reachedAt = now;
                _blockedUntil = already ? now.AddHours(1) : now.Date.AddDays(1).AddMinutes(5);
                // A new lockout is announced again in every area, including one restored earlier.
                Noticed.Clear();
                _restored = false;
            }
            // Outside the lock: Persist writes to SQL.
            persist = Persist;
            if (persist == null) return;
            try
            {
                // The two times and the usage are read without the lock; another Reached at the
                // same moment could mix values.
                persist("Zoho_ApiLimitReachedAt", _reachedAt.ToString("o", CultureInfo.InvariantCulture));
                persist("Zoho_ApiBlockedUntil", _blockedUntil.ToString("o", CultureInfo.InvariantCulture));
                persist("Zoho_ApiUsage", Usage());
            }
            catch (Exception) { }  // nothing about the limit is lost - it is still blocking in memory
        }

        public static bool Blocked(out string message)
        {
            lock (Sync)
            {
                message = null;
                // With no lockout _blockedUntil is DateTime.MinValue, so this returns false.
                if (DateTime.Now >= _blockedUntil) return false;
                message = "Zoho daily API limit reached at " + _reachedAt.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
                    + " (error 7073, " + _calls.ToString() + " call(s) counted today by this service); no Zoho call until "
                    + _blockedUntil.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
                    + ". Nothing is lost: the punches, history days and clock push are read / sent after that.";
                return true;
            }
        }

        // True the first time an area runs into the lockout. A lockout restored at startup is not
        // reported again while it is still running.
        public static bool FirstNotice(string area)
        {
            lock (Sync)
            {
                // Add runs first, so the area is marked as noticed even when a restored lockout
                // keeps the answer false.
                return Noticed.Add(area) && (!_restored || DateTime.Now >= _blockedUntil);
            }
        }

        // Used to remember the count across restarts: usage is "yyyy-MM-dd|calls[|status]".
        // Only today's count is taken, and only when it is higher than the one held.
        public static void Seed(string usage)
        {
            string[] part = (usage ?? "").Split('|');
            int calls;
            // A count from another day, or an unreadable one, is ignored so yesterday's calls are
            // never carried into today.
            if (part.Length < 2 || part[0] != DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                || !int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out calls)) return;
            lock (Sync)
            {
                if (_countDay != DateTime.Today)
                {
                    _countDay = DateTime.Today;
                    _calls = 0;
                }
                // The higher count wins, so calls made before Seed runs are not lost.
                if (calls > _calls) _calls = calls;
            }
        }

        // The count this service made today, for the console and the log.
        public static int CallsToday()
        {
            lock (Sync)
            {
                // After midnight, until the next CountCall, this reads 0 instead of yesterday's
                // count.
                return _countDay == DateTime.Today ? _calls : 0;
            }
        }

        // The calls Zoho has been told about today: what the call log holds when the database is
        // reachable, otherwise what this process counted since midnight.
        private static int _dbCalls;
        private static int _callsAtDbRead;
        private static bool _dbOff;
        private static DateTime _dbReadAt = DateTime.MinValue;

        public static int UsedToday()
        {
            int counted = CallsToday();
            Func<string, object[], System.Data.DataTable> execute = ZohoApiCallLog.Execute;
            bool ask;
            lock (Sync)
            {
                // Cache the database answer for a minute and add the calls made since.
                ask = !_dbOff && execute != null && (DateTime.Now - _dbReadAt).TotalSeconds >= 60;
            }
            if (ask)
            {
                int fromDb = -1;
                try
                {
                    var table = execute("Proc_TA_ZohoApiCallsToday", new object[0]);
                    if (table != null && table.Rows.Count > 0 && table.Rows[0][0] != DBNull.Value)
                        fromDb = Convert.ToInt32(table.Rows[0][0], CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    // Until the ApiCallLog schema is deployed the procedure does not exist - stop asking.
                    if (ex.Message.IndexOf("Proc_TA_ZohoApiCallsToday", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lock (Sync) { _dbOff = true; }
                    }
                }
                lock (Sync)
                {
                    // A failed read still resets the cache on a new day (to 0) so yesterday's
                    // database figure is not mixed with today's count.
                    if (fromDb >= 0 || _dbReadAt.Date != DateTime.Today)
                    {
                        _dbCalls = Math.Max(0, fromDb);
                        _callsAtDbRead = counted;
                    }
                    // Set even on failure, so a failing database is asked at most once a minute.
                    _dbReadAt = DateTime.Now;
                }
            }
            lock (Sync)
            {
                if (_dbReadAt.Date != DateTime.Today) return counted;
                // Database figure plus calls counted since it was read, never below this process's
                // own count. E.g. database 120 when 5 were counted, now 8: 120 + 3 = 123.
                return Math.Max(counted, _dbCalls + Math.Max(0, counted - _callsAtDbRead));
            }
        }

        public static void CountCall()
        {
            lock (Sync)
            {
                if (_countDay != DateTime.Today) { _countDay = DateTime.Today; _calls = 0; }
                _calls++;
            }
        }

        public static string Usage()
        {
            lock (Sync)
            {
                // The day changes at midnight, not when the service starts - a long-running service
                // is still counting the new day's calls.
                if (_countDay != DateTime.Today) { _countDay = DateTime.Today; _calls = 0; }
                string status = DateTime.Now < _blockedUntil
                    ? "reached " + _reachedAt.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture) + ", paused until " + _blockedUntil.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture)
                    : (_reachedAt.Date == DateTime.Today ? "reached " + _reachedAt.ToString("dd-MMM-yyyy HH:mm", CultureInfo.InvariantCulture) + ", calls resumed" : "");
                return _countDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + _calls.ToString(CultureInfo.InvariantCulture) + "|" + status;
            }
        }
    }
}
