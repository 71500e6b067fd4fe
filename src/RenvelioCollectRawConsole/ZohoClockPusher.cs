/*
 * Pushes each employee's first and last punch of a day to Zoho People's attendance endpoint as
 * check-in and check-out over HTTP POST, and once a day reads the entries back from Zoho to see
 * whether they arrived. The constructor reads all settings into readonly fields. Push runs
 * PushDays, which lets one caller at a time into PushDaysOnce. PushDaysOnce passes a chain of
 * gates (module, API limits, rate lock, time slot, stop level), reads candidate rows from a stored
 * procedure, and for each row sends with SendDay and records the outcome with MarkDay. VerifyIfDue
 * then runs ReadZoho, ReadZohoDay, CompareWithZoho and MarkVerify, sharing state with the push
 * only through ZohoConfigStore settings such as Zoho_ClockPushPending.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvelioCollectRawConsole
{
    /// <summary>
    /// Pushes the device punches to Zoho People as attendance entries: the first punch of a day
    /// becomes check-in, the last punch becomes check-out. The check-out is sent once the shift
    /// end of the day has passed (Proc_TA_GetZohoClockPushCandidates returns OutDueAt), or, without
    /// the shift-end procedure, once the last punch is older than the configured delay.
    ///
    /// Settings are read through ZohoConfigStore; the push status of each employee / punch date is
    /// saved through Proc_TA_MarkZohoClockPush and checked back against Zoho once a day.
    /// </summary>
    public sealed class ZohoClockPusher
    {
        /// <summary>Module row whose OAuth credentials sign the pushes.</summary>
        public const string Module = "ATTENDANCE_PUSH";

        /// <summary>Length of a slot given only by its start time.</summary>
        public const int DefaultSlotMinutes = 3;

        /// <summary>
        /// Every setting, date and stored time is parsed and formatted with the invariant culture,
        /// so values like "yyyy-MM-dd" and "HH:mm" read the same on any machine locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Forms Zoho People uses when attendance entries are read back, first matching wins.
        /// </summary>
        private static readonly string[] ZohoTimeFormats =
        {
            "dd-MMM-yyyy - hh:mm tt", "dd-MMM-yyyy - hh:mm:ss tt", "dd-MMM-yyyy - HH:mm", "dd-MMM-yyyy - HH:mm:ss",
            "dd-MMM-yyyy hh:mm tt", "dd-MMM-yyyy hh:mm:ss tt",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "dd-MMM-yyyy HH:mm:ss", "dd-MMM-yyyy HH:mm",
            "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "dd-MM-yyyy - hh:mm tt"
        };

        /// <summary>
        /// Accepted forms for a slot time in Zoho_ClockPushSchedule, both 24-hour and 12-hour with
        /// or without a space before AM/PM; for example "1:30pm" matches "h:mmtt" and "13:30"
        /// matches "HH:mm".
        /// </summary>
        private static readonly string[] SlotTimeFormats = { "HH:mm", "H:mm", "hh:mm tt", "h:mm tt", "hh:mmtt", "h:mmtt" };

        /// <summary>
        /// Receives a source tag (such as "ZohoClockPush" or "ZohoClockPushVerify") and the message
        /// text.
        /// </summary>
        private readonly Action<string, string> _log;
        /// <summary>
        /// Runs a stored procedure by name with positional arguments and returns its rows; an
        /// ArgumentException from it is read by CandidateArgs' callers and MarkDay as a
        /// parameter-list mismatch and triggers a shorter argument list.
        /// </summary>
        private readonly Func<string, object[], DataTable> _procedure;
        /// <summary>
        /// Read once in the constructor, so switching Zoho_ClockPushEnabled only takes effect for a
        /// new instance.
        /// </summary>
        private readonly bool _enabled;
        private readonly string _accountsUrl;
        private readonly string _pushUrl;
        /// <summary>
        /// Either "mapId" or "empId"; it is both the query parameter name in SendDay and the choice
        /// of which row value (local code or Zoho ID) is sent.
        /// </summary>
        private readonly string _identifier;
        /// <summary>
        /// Used both as the dateFormat query value and to format checkIn/checkOut, so the two
        /// always agree.
        /// </summary>
        private readonly string _dateFormat;
        private readonly int _lookbackDays;
        /// <summary>
        /// Row cap handed to the procedures; a batch that reaches it is taken to mean more rows may
        /// be waiting.
        /// </summary>
        private readonly int _maxPerRun;
        private readonly int _checkOutDelayMinutes;
        /// <summary>
        /// Passed to the candidate procedure and quoted in the backlog message as the number of
        /// failed attempts after which a day is no longer offered.
        /// </summary>
        private readonly int _maxAttempts;
        /// <summary>
        /// Case-insensitive set of punch sources this service sends; an In or Out punch from any
        /// other source is treated as already in Zoho.
        /// </summary>
        private readonly HashSet<string> _pushSources;

        /// <summary>Set while the window's timer does the pushing.</summary>
        public static volatile bool WindowTimerActive;

        /// <summary>
        /// 0 or 1; static so every instance shares it, and changed only through Interlocked so two
        /// threads cannot both enter PushDaysOnce.
        /// </summary>
        private static int _pushRunning;
        /// <summary>
        /// Static: once the shift-end call fails with an ArgumentException, every later run in this
        /// process uses the check-out delay rule instead.
        /// </summary>
        private static bool _shiftProcMissing;
        /// <summary>
        /// Schedule text whose parse errors were last logged, so the same unreadable schedule is
        /// reported once rather than every cycle.
        /// </summary>
        private static string _slotWarning;

        /// <summary>
        /// Chooses the shift-end rule for check-out; only the literal setting "false" turns it off.
        /// </summary>
        private readonly bool _outAfterShiftEnd;
        private readonly int _outAfterShiftMinutes;
        /// <summary>
        /// Comma-joined device keys whose punches the candidate procedure leaves out.
        /// </summary>
        private readonly string _excludedDevices;
        /// <summary>
        /// Comma-joined employee codes; empty means no restriction.
        /// </summary>
        private readonly string _employees;
        /// <summary>
        /// Optional persistence callback; when null, settings change only in ZohoConfigStore's
        /// in-memory overrides.
        /// </summary>
        private readonly Action<string, string> _saveSetting;
        /// <summary>
        /// Backlog start date; when earlier than the normal range it extends the range until
        /// FinishBacklog clears it.
        /// </summary>
        private readonly DateTime? _backlogFrom;
        /// <summary>
        /// Pause in milliseconds between consecutive Zoho calls within one run.
        /// </summary>
        private readonly int _delayMs;
        private readonly string _location;
        /// <summary>
        /// Start of the slot being served, formatted "yyyy-MM-dd HH:mm"; null for unscheduled,
        /// forced or test runs.
        /// </summary>
        private string _slot;
        /// <summary>False once Proc_TA_MarkZohoClockPush turned out to take only the status parameters.</summary>
        private bool _markHasDetails = true;

        /// <summary>
        /// Skips the slot check and the per-cycle time ceiling in PushDaysOnce, and in VerifyIfDue
        /// skips both the done-for-today check and the ceiling.
        /// </summary>
        public bool Force { get; set; }
        /// <summary>
        /// Marks the caller as the background thread: Push then skips verification, slots gate the
        /// run differently, and the run may last until the slot end.
        /// </summary>
        public bool PushThread { get; set; }

        /// <summary>True while any thread is inside PushDays.</summary>
        public static bool Busy
        {
            // VolatileRead so a thread that did not take the lock still sees the latest value of
            // the shared flag.
            get { return Thread.VolatileRead(ref _pushRunning) == 1; }
        }

        /// <summary>True when the last PushDays returned because another thread was already pushing.</summary>
        public bool LastBusy { get; private set; }

        /// <summary>Why the last run left the pending days alone (module off, API limit, lock, stop level).</summary>
        public string LastSkip { get; private set; }
        /// <summary>Date range pushed once (test trigger); when set, the slot and the last-complete date take no part.</summary>
        public DateTime? RangeFrom { get; set; }
        /// <summary>
        /// When RangeFrom is set and this is null, the test range runs up to today.
        /// </summary>
        public DateTime? RangeTo { get; set; }

        /// <summary>
        /// When set, neither the shift end nor the check-out delay is waited for: the last punch
        /// is sent as check-out right away.
        /// </summary>
        public bool NoWait { get; set; }

        /// <summary>Result of the last run (for the console).</summary>
        public int LastCandidates { get; private set; }
        /// <summary>
        /// Days accepted by Zoho in the last run that got past the gates.
        /// </summary>
        public int LastPushed { get; private set; }
        /// <summary>
        /// Days whose call failed, counted only when the failure was neither a rate lock nor the
        /// daily limit.
        /// </summary>
        public int LastFailed { get; private set; }
        /// <summary>
        /// True when the last run broke off for the stop level, a rate lock or the daily limit.
        /// </summary>
        public bool LastLimitStop { get; private set; }

        /// <summary>Highest number of days one run may send / list (Zoho_ClockPushMaxPerRun).</summary>
        public int MaxPerRun
        {
            // Exposes the configured row cap so callers can show how many days one run may handle.
            get { return _maxPerRun; }
        }

        /// <summary>
        /// Reads every setting once, clamping or defaulting values that are out of range, and
        /// registers the shared callbacks with the limit and call-log helpers.
        /// </summary>
        public ZohoClockPusher(Action<string, string> log, Func<string, object[], DataTable> procedure,
                               Action<string, string> saveSetting = null)
        {
            // Both callbacks are required because every run logs and calls procedures; the save
            // callback may be null.
            if (log == null) throw new ArgumentNullException("log");
            if (procedure == null) throw new ArgumentNullException("procedure");
            _log = log;
            _procedure = procedure;
            _saveSetting = saveSetting;
            // Only the first constructor that brings a save callback registers it with
            // ZohoApiLimit; later instances leave it as is.
            if (saveSetting != null && ZohoApiLimit.Persist == null) ZohoApiLimit.Persist = saveSetting;
            // Likewise gives ZohoApiCallLog the procedure runner only when it has none.
            if (procedure != null && ZohoApiCallLog.Execute == null) ZohoApiCallLog.Execute = procedure;
            // Reloads the stored daily-limit block and limit-reached time so a restart keeps
            // honouring a pause already in force.
            ZohoApiLimit.Restore(ZohoConfigStore.Get("Zoho_ApiBlockedUntil"), ZohoConfigStore.Get("Zoho_ApiLimitReachedAt"));
            ZohoApiLimit.RestoreLocks(ZohoConfigStore.Get("Zoho_ApiLocks"));
            DateTime fromDate;
            // Only an exact "yyyy-MM-dd" value starts a backlog; anything else leaves _backlogFrom
            // null.
            if (DateTime.TryParseExact(Setting("Zoho_ClockPushFromDate", ""), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out fromDate))
                _backlogFrom = fromDate.Date;
            int delay;
            // Negative values become 0 (no pause); an unreadable value falls back to 700 ms.
            _delayMs = int.TryParse(Setting("Zoho_ClockPushDelayMs", "700"), NumberStyles.Integer, Invariant, out delay)
                ? Math.Max(0, delay) : 700;
            int perMinute;
            // A rate outside 1..100 calls a minute, or an unreadable one, becomes 80.
            if (!int.TryParse(Setting("Zoho_ClockPushMaxPerMinute", "80"), NumberStyles.Integer, Invariant, out perMinute)
                || perMinute <= 0 || perMinute > 100) perMinute = 80;
            // The pause is raised to fit the rate: at 80 a minute, 60000/80 = 750 ms beats the 700
            // ms default; at 100 a minute, 600 ms is below 700, so 700 stays.
            _delayMs = Math.Max(_delayMs, (int)Math.Ceiling(60000.0 / perMinute));

            _enabled = IsEnabled();
            // Trailing slash removed so "/oauth/v2/token" can be appended in GetAccessToken.
            _accountsUrl = Setting("Zoho_AccountsUrl", "https://accounts.zoho.com").TrimEnd('/');
            string peopleApi = Setting("Zoho_PeopleApiUrl", "https://people.zoho.com/api").TrimEnd('/');
            string peopleV2 = peopleApi.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
                && !peopleApi.EndsWith("/people/api", StringComparison.OrdinalIgnoreCase)
                ? peopleApi.Substring(0, peopleApi.Length - 4) + "/people/api"
                : peopleApi;
            string defaultPushUrl = peopleV2 + "/attendance";
            // An explicit Zoho_ClockPushUrl wins over the derived address, trailing slash removed.
            _pushUrl = Setting("Zoho_ClockPushUrl", defaultPushUrl).TrimEnd('/');
            // The plain API path has no attendance push of its own.
            if (string.Equals(_pushUrl, peopleApi + "/attendance", StringComparison.OrdinalIgnoreCase))
                _pushUrl = defaultPushUrl;
            // Empty after trimming means SendDay sends no location parameter.
            _location = (Setting("Zoho_ClockPushLocation", "WFO") ?? "").Trim();
            // Any value other than "mapId" (case-insensitive) selects "empId".
            _identifier = string.Equals(Setting("Zoho_ClockPushIdentifier", "empId"), "mapId", StringComparison.OrdinalIgnoreCase)
                ? "mapId" : "empId";
            _dateFormat = Setting("Zoho_ClockPushDateFormat", "yyyy-MM-dd HH:mm:ss");
            // int.Parse throws on a non-numeric value for these four settings, so such a value
            // makes construction fail.
            _lookbackDays = int.Parse(Setting("Zoho_ClockPushLookbackDays", "3"), Invariant);
            _maxPerRun = int.Parse(Setting("Zoho_ClockPushMaxPerRun", "200"), Invariant);
            _checkOutDelayMinutes = int.Parse(Setting("Zoho_ClockPushCheckOutDelayMinutes", "60"), Invariant);
            _maxAttempts = int.Parse(Setting("Zoho_ClockPushMaxAttempts", "5"), Invariant);
            // Default and any text other than "false" keep the shift-end rule on.
            _outAfterShiftEnd = !string.Equals(Setting("Zoho_ClockPushOutAfterShiftEnd", "true"), "false", StringComparison.OrdinalIgnoreCase);
            int shiftDelay;
            if (!int.TryParse(Setting("Zoho_ClockPushOutAfterShiftMinutes", "60"), NumberStyles.Integer, Invariant, out shiftDelay)) shiftDelay = 60;
            // Clamped to 0..720 minutes: 900 becomes 720, -5 becomes 0, unreadable becomes 60.
            _outAfterShiftMinutes = Math.Min(720, Math.Max(0, shiftDelay));

            // The punch sources this service pushes; punches from other sources are left alone.
            _pushSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // "Device, Manual" yields two sources; blank pieces between commas are skipped.
            foreach (string src in Setting("Zoho_ClockPushSources", "Device").Split(','))
                if (src.Trim().Length > 0) _pushSources.Add(src.Trim());
            // Keeps the set non-empty when the setting holds only separators.
            if (_pushSources.Count == 0) _pushSources.Add("Device");

            // Devices whose punches are never pushed: Zoho's own devices and the configured keys.
            var excluded = new List<string> { "ZOHO", "ZOHO_REG" };
            // The In, Out and Reg device settings and the explicit exclude list may each hold
            // several keys split by comma or semicolon; all are added after the two fixed Zoho
            // keys.
            foreach (string key in new[] { "Zoho_InDeviceId", "Zoho_OutDeviceId", "Zoho_RegDeviceId", "Zoho_ClockPushExcludeDevices" })
                foreach (string part in Setting(key, "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    if (part.Trim().Length > 0) excluded.Add(part.Trim());
            // One comma string, the form the candidate procedure receives.
            _excludedDevices = string.Join(",", excluded.ToArray());

            // Optional restriction to specific employees (comma/space separated codes);
            // handy to verify the configuration with one employee before a full rollout.
            var employees = new List<string>();
            // Commas, semicolons and spaces all separate codes; repeats are dropped and first-seen
            // order kept.
            foreach (string p in Setting("Zoho_ClockPushEmployees", "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (!employees.Contains(p.Trim())) employees.Add(p.Trim());
            _employees = string.Join(",", employees.ToArray());
        }

        /// <summary>
        /// Only "true" (any case) enables the push; the default and any other text mean off.
        /// </summary>
        public static bool IsEnabled()
        {
            return string.Equals(Setting("Zoho_ClockPushEnabled", "false"), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pushes the pending days, then checks the pushed days against Zoho once a day.
        /// </summary>
        public void Push()
        {
            // Sending comes before verification, so a day sent in this call is not read back
            // before Zoho has it.
            PushDays();
            // The background thread only pushes; the other caller also runs the daily check.
            if (!PushThread) VerifyIfDue();
        }

        private void PushDays()
        {
            // A disabled instance leaves LastBusy and the counters as they were.
            if (!_enabled) return;
            LastBusy = false;
            // The window's timer and the background thread both call this; only one caller
            // may push at a time until it is done.
            if (Interlocked.CompareExchange(ref _pushRunning, 1, 0) != 0) { LastBusy = true; return; }
            // finally clears the flag even if PushDaysOnce throws, so a failure cannot lock out
            // later runs.
            try { PushDaysOnce(); }
            finally { Interlocked.Exchange(ref _pushRunning, 0); }
        }

        /// <summary>
        /// Gates run in a fixed order before any candidate is read: module switch, daily limit,
        /// rate lock, slot schedule, stop level; each early return leaves pending days for a later
        /// run.
        /// </summary>
        private void PushDaysOnce()
        {
            try
            {
                // A non-null text names why the module is off and becomes LastSkip.
                string disabled = ZohoConfigStore.CheckModule(Module);
                if (disabled != null) { _log("ZohoClockPush", "Clock push skipped: " + disabled); LastSkip = disabled; return; }
                string stop;
                // While blocked, the pause is logged only on the first notice for this source, but
                // LastSkip is set on every run.
                if (ZohoApiLimit.Blocked(out stop))
                {
                    if (ZohoApiLimit.FirstNotice("ZohoClockPush")) _log("ZohoClockPush", "Clock push paused. " + stop);
                    LastSkip = "Zoho daily API limit pause. " + stop;
                    return;
                }
                // Inside the lock Zoho sets after more than 100 calls a minute: wait for its
                // expiry instead of calling against the lock.
                DateTime lockedUntil;
                // The lock end is stored in round-trip "o" form; a UTC value is compared in local
                // time, and a stored end more than 30 minutes ahead is ignored rather than
                // honoured.
                if (DateTime.TryParseExact(Setting("Zoho_ClockPushLockedUntil", ""), "o", Invariant, DateTimeStyles.RoundtripKind, out lockedUntil))
                    if (DateTime.Now < (lockedUntil.Kind == DateTimeKind.Utc ? lockedUntil.ToLocalTime() : lockedUntil)
                        && lockedUntil <= DateTime.Now.AddMinutes(30))
                    {
                        LastSkip = "Zoho locked the check-in / check-out API for 5 minutes (more than 100 calls a minute); try again after "
                            + (lockedUntil.Kind == DateTimeKind.Utc ? lockedUntil.ToLocalTime() : lockedUntil).ToString("HH:mm", Invariant) + ".";
                        return;
                    }
                // Counters are reset only after the first three gates, so a run skipped there
                // keeps the previous run's figures.
                LastCandidates = 0; LastPushed = 0; LastFailed = 0; LastLimitStop = false;
                bool testRange = RangeFrom != null;
                string slot = null;
                DateTime slotEnd = DateTime.MaxValue;
                // Forced and test runs ignore the schedule entirely.
                if (!Force && !testRange)
                {
                    List<PushSlot> slots = ReadSlots();
                    // With a schedule and the window's timer active, only the background thread
                    // pushes; the timer caller steps aside.
                    if (slots.Count > 0 && WindowTimerActive && !PushThread) return;
                    // Without a schedule the background thread does nothing and the other caller
                    // pushes every cycle.
                    if (slots.Count == 0 && PushThread) return;
                    // Stops unless a slot is open and not yet served (or still pending); slot and
                    // slotEnd come back from PushDue.
                    if (!PushDue(slots, out slot, out slotEnd)) return;
                }
                _slot = slot;
                // Zero means no stop level (Zoho_DailyApiLimit of 0); otherwise pushing halts once
                // today's calls reach it.
                int stopLevel = PushStopLevel();
                if (stopLevel > 0 && ZohoApiLimit.UsedToday() >= stopLevel)
                {
                    // The notice key carries today's date, so the wait is logged once per day.
                    if (ZohoApiLimit.FirstNotice("ZohoClockPush stop " + DateTime.Today.ToString("yyyy-MM-dd", Invariant)))
                        _log("ZohoClockPush", "Clock push waits: " + ZohoApiLimit.UsedToday().ToString() + " Zoho call(s) used today, stop level "
                            + stopLevel.ToString() + " (Zoho_DailyApiLimit less Zoho_ClockPushStopPercent, kept for the live punches). Pending days are sent after midnight.");
                    LastSkip = ZohoApiLimit.UsedToday().ToString() + " Zoho API calls used today (stop level " + stopLevel.ToString() + "); the rest is sent after midnight.";
                    return;
                }
                // Normal range is today back to today minus the lookback days, both inclusive.
                DateTime today = DateTime.Today;
                DateTime rangeFrom = today.AddDays(-_lookbackDays);
                DateTime lastComplete;
                // Catch-up: if the last complete run is older than the range start, the range
                // begins the day before it, but never more than 31 days back; with lookback 3 and
                // a last complete run 10 days ago, the range starts 11 days ago.
                if (DateTime.TryParseExact(Setting("Zoho_ClockPushLastComplete", ""), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out lastComplete)
                    && lastComplete.AddDays(-1) < rangeFrom)
                {
                    rangeFrom = lastComplete.AddDays(-1) < today.AddDays(-31) ? today.AddDays(-31) : lastComplete.AddDays(-1);
                    _log("ZohoClockPush", "Catch-up: the last complete push was on " + lastComplete.ToString("yyyy-MM-dd", Invariant)
                        + "; days from " + rangeFrom.ToString("yyyy-MM-dd", Invariant) + " are pushed.");
                }
                // The backlog only ever moves the start earlier, never later.
                bool backlog = _backlogFrom.HasValue && _backlogFrom.Value < rangeFrom;
                if (backlog) rangeFrom = _backlogFrom.Value;
                DateTime toDate = today;
                // A test range replaces every computed bound and turns off backlog and slot
                // bookkeeping.
                if (testRange)
                {
                    backlog = false;
                    _slot = null;
                    rangeFrom = RangeFrom.Value.Date;
                    toDate = RangeTo.HasValue ? RangeTo.Value.Date : today;
                }

                // Exactly {Device} as sources forces onlyDeviceDays on whatever the setting says.
                bool onlyDeviceDays = string.Equals(Setting("Zoho_ClockPushOnlyDeviceDays", "false"), "true", StringComparison.OrdinalIgnoreCase);
                if (_pushSources.Count == 1 && _pushSources.Contains("Device")) onlyDeviceDays = true;
                // NoWait and an earlier ArgumentException from the shift-end call both switch to
                // the delay rule.
                bool shiftEnd = _outAfterShiftEnd && !_shiftProcMissing && !NoWait;
                DataTable candidates = null;
                if (shiftEnd)
                {
                    try
                    {
                        // Eleven-argument form: the ninth argument true asks for shift-end due
                        // times, followed by the grace minutes and the current time they are
                        // measured against.
                        candidates = _procedure("Proc_TA_GetZohoClockPushCandidates", new object[]
                        {
                            rangeFrom, toDate, _excludedDevices, _maxAttempts, _maxPerRun, _employees, _identifier != "mapId",
                            onlyDeviceDays, true, _outAfterShiftMinutes, DateTime.Now
                        });
                    }
                    catch (ArgumentException)
                    {
                        // Remembered in the static field, so later runs in this process go
                        // straight to the shorter argument list.
                        _shiftProcMissing = true;
                        shiftEnd = false;
                        _log("ZohoClockPush", "Proc_TA_GetZohoClockPushCandidates has no shift-end parameters yet (run 34_ZohoClockPushShiftEndSlots.sql); until then the check-out is sent once the last punch is older than Zoho_ClockPushCheckOutDelayMinutes.");
                    }
                }
                // Delay-rule call with the argument list CandidateArgs picks.
                if (!shiftEnd) candidates = _procedure("Proc_TA_GetZohoClockPushCandidates", CandidateArgs(rangeFrom, toDate, onlyDeviceDays));
                // A result without OutDueAt also falls back to the delay rule, for this run only.
                if (shiftEnd && !candidates.Columns.Contains("OutDueAt")) shiftEnd = false;

                // Nothing to send counts as a complete run: the backlog ends, today is saved as
                // last complete and the slot is closed with nothing pending; a test range changes
                // no state.
                if (candidates == null || candidates.Rows.Count == 0)
                {
                    if (testRange) return;
                    if (backlog) FinishBacklog();
                    SaveLastComplete(today);
                    FinishSlot(false);
                    return;
                }

                int calls = 0, pushed = 0, nothingNew = 0, noZohoIdCount = 0, failed = 0, alreadyInZoho = 0;
                bool limitStop = false;
                var noZohoId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Delay rule cut-off: at 18:00 with a 60-minute delay, a last punch at 17:10 is
                // held back and one at 16:55 is sent.
                DateTime outBefore = DateTime.Now.AddMinutes(-_checkOutDelayMinutes);
                int maxSeconds;
                // Below 10 seconds or unreadable becomes 60.
                if (!int.TryParse(Setting("Zoho_ClockPushMaxSecondsPerCycle", "60"), NumberStyles.Integer, Invariant, out maxSeconds) || maxSeconds < 10) maxSeconds = 60;
                // Forced and test runs have no time limit; the background thread may run until the
                // slot ends; other callers get maxSeconds from now.
                DateTime ceiling = Force || testRange ? DateTime.MaxValue : PushThread ? slotEnd : DateTime.Now.AddSeconds(maxSeconds);
                // slotEnd is MaxValue without a slot, so this only tightens the ceiling inside a
                // slot.
                if (ceiling > slotEnd) ceiling = slotEnd;
                bool timeUp = false;

                foreach (DataRow row in candidates.Rows)
                {
                    // Checked before each row; rows left over make the slot pending.
                    if (DateTime.Now >= ceiling) { timeUp = true; break; }
                    string code = Convert.ToString(row["EmployeeCodeId"], Invariant);
                    // A missing Zoho ID becomes "" so the empId case falls into the no-ID branch.
                    string zohoId = row["ZohoEmployeeId"] == DBNull.Value ? "" : Convert.ToString(row["ZohoEmployeeId"], Invariant).Trim();
                    DateTime day = Convert.ToDateTime(row["PunchDate"], Invariant).Date;
                    DateTime firstPunch = Convert.ToDateTime(row["FirstPunch"], Invariant);
                    DateTime lastPunch = Convert.ToDateTime(row["LastPunch"], Invariant);
                    DateTime? pushedIn = row["PushedIn"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["PushedIn"], Invariant);
                    DateTime? pushedOut = row["PushedOut"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["PushedOut"], Invariant);
                    // mapId sends the local employee code; empId sends the Zoho ID read from the
                    // row.
                    string employee = _identifier == "mapId" ? code : zohoId;
                    // These rows are not marked, so they come back on every run until an ID is
                    // set.
                    if (employee.Length == 0)
                    {
                        noZohoIdCount++;
                        noZohoId.Add(code);
                        continue;
                    }

                    DateTime? dueAt = null;
                    DateTime? checkOut;
                    if (shiftEnd)
                    {
                        // Check-out needs two distinct punches and a due time already reached; a
                        // null OutDueAt holds the check-out back.
                        dueAt = row["OutDueAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["OutDueAt"], Invariant);
                        checkOut = lastPunch > firstPunch && dueAt.HasValue && dueAt.Value <= DateTime.Now ? lastPunch : (DateTime?)null;
                    }
                    else
                    {
                        // Delay rule: two distinct punches and a last punch older than the delay,
                        // unless NoWait sends it straight away.
                        checkOut = lastPunch > firstPunch && (NoWait || lastPunch <= outBefore) ? lastPunch : (DateTime?)null;
                    }
                    // InSource and OutSource are optional columns; when absent, no punch is ruled
                    // out by source.
                    string inSource = candidates.Columns.Contains("InSource") && row["InSource"] != DBNull.Value ? Convert.ToString(row["InSource"], Invariant) : null;
                    string outSource = candidates.Columns.Contains("OutSource") && row["OutSource"] != DBNull.Value ? Convert.ToString(row["OutSource"], Invariant) : null;
                    // A first punch that differs from the one already pushed, such as an earlier
                    // punch collected late, is sent again.
                    bool sendIn = !pushedIn.HasValue || pushedIn.Value != firstPunch;
                    // Out is sent when due and either never pushed or changed since.
                    bool sendOut = checkOut.HasValue && (!pushedOut.HasValue || pushedOut.Value != checkOut.Value);
                    // A punch from a source outside _pushSources is not sent and counts as already
                    // in Zoho.
                    bool inElsewhere = sendIn && inSource != null && !_pushSources.Contains(inSource);
                    bool outElsewhere = sendOut && outSource != null && !_pushSources.Contains(outSource);
                    if (inElsewhere) sendIn = false;
                    if (outElsewhere) sendOut = false;
                    if (!sendIn && !sendOut)
                    {
                        // Rows with nothing to send are skipped without a call or a status write.
                        if (inElsewhere || outElsewhere) alreadyInZoho++; else nothingNew++;
                        continue;
                    }

                    // sentIn/sentOut are what this request carries; keepIn/keepOut are what
                    // MarkDay stores as pushed.
                    DateTime? sentIn = sendIn ? firstPunch : (DateTime?)null;
                    DateTime? sentOut = sendOut ? checkOut : null;
                    DateTime keepIn = firstPunch;
                    // When no Out is sent, the Out already pushed is kept, so the stored value is
                    // not wiped.
                    DateTime? keepOut = sendOut ? checkOut : pushedOut;
                    string request = null;
                    bool ok = false;
                    string message;
                    // Checked again before every call because each call raises today's count.
                    if (stopLevel > 0 && ZohoApiLimit.UsedToday() >= stopLevel)
                    {
                        _log("ZohoClockPush", "Clock push stopped at " + code + " " + day.ToString("yyyy-MM-dd", Invariant)
                            + ": " + ZohoApiLimit.UsedToday().ToString() + " Zoho call(s) used today, stop level " + stopLevel.ToString() + ". The rest is sent after midnight.");
                        limitStop = true;
                        break;
                    }
                    try
                    {
                        // The pause is skipped before the first call of the run.
                        if (calls++ > 0 && _delayMs > 0) Thread.Sleep(_delayMs);
                        ok = SendDay(employee, sentIn, sentOut, out message, out request);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the request becomes a failure message and is saved
                        // with MarkDay like a refused push.
                        message = "Error: " + ex.Message;
                    }

                    // On Zoho's rate lock the end time (now plus 6 minutes) is written both to the
                    // in-memory override and, when possible, to the saved settings, so the gate at
                    // the top of PushDaysOnce holds later runs until then; the row is not marked.
                    if (!ok && IsThrottled(message))
                    {
                        DateTime lockEnd = DateTime.Now.AddMinutes(6);
                        ZohoConfigStore.Override("Zoho_ClockPushLockedUntil", lockEnd.ToString("o", Invariant));
                        if (_saveSetting != null)
                        {
                            try { _saveSetting("Zoho_ClockPushLockedUntil", lockEnd.ToString("o", Invariant)); }
                            catch (Exception) { }
                        }
                        _log("ZohoClockPush", "Zoho locked the check-in / check-out API for 5 minutes (more than 100 calls a minute) at " + code + " "
                            + day.ToString("yyyy-MM-dd", Invariant) + "; the push continues after " + lockEnd.ToString("HH:mm", Invariant) + ". " + message);
                        limitStop = true;
                        break;
                    }
                    // On the daily limit the block is recorded, Blocked is called only to fetch
                    // its stop text for the log, and the row is left unmarked for a later run.
                    if (!ok && ZohoApiLimit.IsLimitResponse(message))
                    {
                        ZohoApiLimit.Reached();
                        ZohoApiLimit.Blocked(out stop);
                        if (ZohoApiLimit.FirstNotice("ZohoClockPush"))
                            _log("ZohoClockPush", "Clock push paused at " + code + " " + day.ToString("yyyy-MM-dd", Invariant) + ". " + stop);
                        limitStop = true;
                        break;
                    }

                    try
                    {
                        // A failed status write is logged but does not stop the loop; the day may
                        // then be offered again.
                        MarkDay(code, day, zohoId, keepIn, keepOut, ok, message, inSource, outSource, sentIn, sentOut, request);
                    }
                    catch (Exception markErr) { _log("ZohoClockPush", "Push status of " + code + " " + day.ToString("yyyy-MM-dd", Invariant) + " not saved: " + markErr.Message); }

                    string outNote = sentOut.HasValue
                        ? "OUT " + sentOut.Value.ToString("yyyy-MM-dd HH:mm:ss", Invariant)
                            + (shiftEnd && dueAt.HasValue ? " (sent after shift end, due " + dueAt.Value.ToString("yyyy-MM-dd HH:mm", Invariant) + ")" : "")
                        : lastPunch > firstPunch
                            ? (outElsewhere ? "OUT not sent (already in Zoho)"
                                : shiftEnd ? "OUT held back until shift end" + (dueAt.HasValue ? " (due " + dueAt.Value.ToString("yyyy-MM-dd HH:mm", Invariant) + ")" : "")
                                : !checkOut.HasValue ? "OUT held back (last punch newer than the check-out delay)"
                                : "OUT already in Zoho")
                            : "OUT none (single punch)";
                    string inNote = sentIn.HasValue ? "IN " + sentIn.Value.ToString("yyyy-MM-dd HH:mm:ss", Invariant) : "IN already in Zoho";
                    _log("ZohoClockPush", (ok ? "Pushed " : "Push FAILED ") + code + " (Zoho " + employee + ") " + day.ToString("yyyy-MM-dd", Invariant)
                        + ": " + inNote + "; " + outNote
                        + (inSource != null ? "; in-source " + inSource : "")
                        + (outSource != null ? ", out-source " + outSource : "")
                        + (_slot != null ? "; slot " + _slot : "")
                        + ". Request: " + request + ". Result: " + (ok ? "OK" : message));
                    if (ok)
                    {
                        pushed++;
                    }
                    else
                    {
                        failed++;
                        // Failures are also counted by the candidate procedure through MarkDay's
                        // ok flag.
                        _log("ZohoClockPush", "Could not push " + code + " " + day.ToString("yyyy-MM-dd", Invariant) + " (Zoho " + employee + "): " + message + " It will be retried next cycle.");
                    }
                }

                // Each code appears once, however many of its days lacked an ID.
                if (noZohoId.Count > 0)
                    _log("ZohoClockPush", "No Zoho employee ID (Customizable Field 1) for: " + string.Join(", ", new List<string>(noZohoId).ToArray()) + "; their punches are not pushed.");

                _log("ZohoClockPush", "Clock push run" + (_employees.Length > 0 ? " (only " + _employees + ")" : "")
                    + (backlog ? " (backlog from " + rangeFrom.ToString("yyyy-MM-dd", Invariant) + ", " + candidates.Rows.Count.ToString() + " day(s) in this batch)" : "")
                    + ": days pushed=" + pushed.ToString() + ", nothing new yet=" + nothingNew.ToString()
                    + ", punches already in Zoho (not sent)=" + alreadyInZoho.ToString() + ", no Zoho ID=" + noZohoIdCount.ToString()
                    + ", failed=" + failed.ToString() + ".");
                // Set after the loop, so an exception inside it leaves these from the previous
                // run.
                LastCandidates = candidates.Rows.Count;
                LastPushed = pushed;
                LastFailed = failed;
                LastLimitStop = limitStop;
                // Test ranges change no saved state.
                if (testRange) return;
                // The backlog ends only when a whole batch needed no call and hit no stop, meaning
                // the backlog days are all dealt with.
                if (backlog && pushed == 0 && failed == 0 && !limitStop) FinishBacklog();
                // A batch as large as the cap may hide more rows: with a cap of 200, 199 rows can
                // complete the day but 200 cannot.
                if (!limitStop && !timeUp && candidates.Rows.Count < _maxPerRun) SaveLastComplete(today);
                // The slot stays pending, so the same slot runs again, when the run stopped, timed
                // out or filled the cap.
                FinishSlot(limitStop || timeUp || !(candidates.Rows.Count < _maxPerRun));
            }
            catch (Exception ex)
            {
                // Any other exception ends the run; the flag is released by PushDays' finally.
                _log("ZohoClockPush", "Clock push failed: " + ex);
            }
        }

        /// <summary>
        /// Picks the shortest argument list the call needs: 8 arguments with the device-days flag,
        /// 7 with the mapId flag set false, 6 with an employee filter, otherwise 5.
        /// </summary>
        private object[] CandidateArgs(DateTime fromDate, DateTime toDate, bool onlyDeviceDays)
        {
            if (onlyDeviceDays)
                return new object[] { fromDate, toDate, _excludedDevices, _maxAttempts, _maxPerRun, _employees, _identifier != "mapId", true };
            if (_identifier == "mapId")
                return new object[] { fromDate, toDate, _excludedDevices, _maxAttempts, _maxPerRun, _employees, false };
            if (_employees.Length > 0)
                return new object[] { fromDate, toDate, _excludedDevices, _maxAttempts, _maxPerRun, _employees };
            return new object[] { fromDate, toDate, _excludedDevices, _maxAttempts, _maxPerRun };
        }

        /// <summary>
        /// Example: 5000 daily calls and 5 percent give 5000 - 250 = 4750. The percent is clamped
        /// to 1..90; a daily limit of 0 gives 0, which turns the stop off.
        /// </summary>
        private int PushStopLevel()
        {
            int dailyLimit;
            if (!int.TryParse(Setting("Zoho_DailyApiLimit", "5000"), NumberStyles.Integer, Invariant, out dailyLimit) || dailyLimit < 0) dailyLimit = 5000;
            int percent;
            if (!int.TryParse(Setting("Zoho_ClockPushStopPercent", "5"), NumberStyles.Integer, Invariant, out percent)) percent = 5;
            percent = Math.Min(90, Math.Max(1, percent));
            // Integer arithmetic: 4999 at 5 percent gives 4999 - 249 = 4750.
            return dailyLimit != 0 ? dailyLimit - dailyLimit * percent / 100 : 0;
        }

        /// <summary>
        /// Saves the day's push status, trying the 12-argument form with sources, sent times and
        /// request text first.
        /// </summary>
        private void MarkDay(string employeeCode, DateTime date, string zohoId, DateTime keepIn, DateTime? keepOut, bool ok, string message,
                             string inSource, string outSource, DateTime? sentIn, DateTime? sentOut, string request)
        {
            // A day without an Out is stored as DBNull.
            object outValue = keepOut.HasValue ? (object)keepOut.Value : DBNull.Value;
            if (_markHasDetails)
            {
                try
                {
                    _procedure("Proc_TA_MarkZohoClockPush", new object[]
                    {
                        employeeCode, date, zohoId, keepIn, outValue, ok, message,
                        (object)inSource ?? DBNull.Value,
                        (object)outSource ?? DBNull.Value,
                        sentIn.HasValue ? (object)sentIn.Value : DBNull.Value,
                        sentOut.HasValue ? (object)sentOut.Value : DBNull.Value,
                        (object)request ?? DBNull.Value
                    });
                    return;
                }
                catch (ArgumentException)
                {
                    // Switches to the short form for the rest of this instance's life, after one
                    // log line.
                    _markHasDetails = false;
                    _log("ZohoClockPush", "Proc_TA_MarkZohoClockPush has no detail parameters yet (run 18_ZohoClockPushStatusLog.sql); only the status is saved.");
                }
            }
            // Short form: only the status columns.
            _procedure("Proc_TA_MarkZohoClockPush", new object[] { employeeCode, date, zohoId, keepIn, outValue, ok, message });
        }

        /// <summary>
        /// Called only when _backlogFrom has a value, which its message relies on.
        /// </summary>
        private void FinishBacklog()
        {
            _log("ZohoClockPush", "Backlog push from " + _backlogFrom.Value.ToString("yyyy-MM-dd", Invariant) + " completed; the push continues with the last "
                + _lookbackDays.ToString() + " day(s). Days that failed " + _maxAttempts.ToString() + " times are listed in TA_Tbl_ZohoClockPush (LastStatus = Failed).");
            // Cleared in memory first so the next run uses the normal range even if saving fails.
            ZohoConfigStore.Override("Zoho_ClockPushFromDate", "");
            if (_saveSetting == null) return;
            try { _saveSetting("Zoho_ClockPushFromDate", ""); }
            catch (Exception ex) { _log("ZohoClockPush", "Could not clear Zoho_ClockPushFromDate: " + ex.Message); }
        }

        /// <summary>
        /// Sends one day as query parameters of a bodyless POST; message and request are filled for
        /// logging and MarkDay.
        /// </summary>
        private bool SendDay(string employee, DateTime? checkIn, DateTime? checkOut, out string message, out string request)
        {
            var query = new StringBuilder();
            // The format is sent first so Zoho can read the times that follow in it.
            query.Append("dateFormat=").Append(Uri.EscapeDataString(_dateFormat));
            query.Append("&").Append(_identifier).Append("=").Append(Uri.EscapeDataString(employee));
            if (checkIn.HasValue)
                query.Append("&checkIn=").Append(Uri.EscapeDataString(checkIn.Value.ToString(_dateFormat, Invariant)));
            if (checkOut.HasValue)
                query.Append("&checkOut=").Append(Uri.EscapeDataString(checkOut.Value.ToString(_dateFormat, Invariant)));
            if (_location.Length > 0)
                query.Append("&location=").Append(Uri.EscapeDataString(_location));
            // Joins with "&" when the configured URL already has a query string.
            string url = _pushUrl + (_pushUrl.Contains("?") ? "&" : "?") + query.ToString();
            // The request text kept in logs and the status table is the full URL.
            request = "POST " + url;

            // At most two attempts; the second happens only after a 401 on the first, with a fresh
            // token.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string token = GetAccessToken();
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    HttpWebRequest http = CreateRequest(url);
                    // Counted before the response arrives, so failed calls also count toward
                    // today's total.
                    ZohoApiLimit.CountCall();
                    http.Headers["Authorization"] = "Zoho-oauthtoken " + token;
                    // A POST without a body must state a zero length.
                    http.ContentLength = 0;
                    string body;
                    using (var response = (HttpWebResponse)http.GetResponse())
                        body = ReadBody(response);
                    // An HTTP 200 can still carry a refusal, which ParseResult detects from the
                    // JSON.
                    bool ok = ParseResult(body, out message);
                    // Each call is logged with status, outcome class, record count 1 or 0 and
                    // elapsed time.
                    ZohoApiCallLog.Write("ClockPush", "POST", url, 200,
                        ok ? "OK" : ZohoApiLimit.IsLimitResponse(body) ? "DailyLimit" : "Error",
                        ok ? 1 : 0, watch.ElapsedMilliseconds, ok ? null : message, null);
                    return ok;
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    // Only the first 401 retries; a 401 on the second attempt is returned as a
                    // failure below.
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    {
                        ZohoApiCallLog.Write("ClockPush", "POST", url, 401, "Error", 0, watch.ElapsedMilliseconds, "Access token refused; retried with a new token.", null);
                        // The refused token is dropped from the cache so GetAccessToken fetches a
                        // new one.
                        InvalidateAccessToken(token);
                        response.Close();
                        continue;
                    }
                    // The HTTP code and Zoho's body form the message that IsThrottled and
                    // IsLimitResponse then inspect.
                    message = "Zoho HTTP " + (response != null
                        ? ((int)response.StatusCode).ToString(Invariant) + ": " + ReadBody(response)
                        : ex.Message);
                    // A 429 is logged as Throttled unless the text matches the daily limit.
                    ZohoApiCallLog.Write("ClockPush", "POST", url, response != null ? (int?)(int)response.StatusCode : null,
                        ZohoApiLimit.IsLimitResponse(message) ? "DailyLimit" : response != null && (int)response.StatusCode == 429 ? "Throttled" : "Error",
                        0, watch.ElapsedMilliseconds, message, null);
                    return false;
                }
            }
            message = "Zoho rejected the refreshed access token.";
            return false;
        }

        /// <summary>
        /// Once a day (after Zoho_ClockPushVerifyTime) reads the pushed days back from Zoho and
        /// marks those Zoho does not hold for sending again.
        /// </summary>
        private void VerifyIfDue()
        {
            // Test ranges and a disabled module never trigger a check.
            if (!_enabled || RangeFrom.HasValue) return;
            if (!string.Equals(Setting("Zoho_ClockPushVerifyEnabled", "true"), "true", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // The same module and daily-limit gates as the push, but silent.
                if (ZohoConfigStore.CheckModule(Module) != null) return;
                string stop;
                if (ZohoApiLimit.Blocked(out stop)) return;
                List<PushSlot> slots = ReadSlots();
                DateTime slotStart, slotEnd;
                // No check while a slot is open; without slots, none while a push is still
                // pending, so a check never runs in the middle of sending.
                if (slots.Count > 0 ? OpenSlot(slots, DateTime.Now, out slotStart, out slotEnd) : Setting("Zoho_ClockPushPending", "") == "1") return;

                DateTime verifyAt;
                // Unreadable verify time falls back to 23:45.
                TimeSpan verifyTime = DateTime.TryParseExact(Setting("Zoho_ClockPushVerifyTime", "23:45"), new[] { "HH:mm", "H:mm" }, Invariant, DateTimeStyles.None, out verifyAt)
                    ? verifyAt.TimeOfDay : new TimeSpan(23, 45, 0);
                DateTime now = DateTime.Now;
                // The last day checked: with 23:45 as verify time, at 10:00 it is yesterday and at
                // 23:50 it is today.
                DateTime lastDay = now.TimeOfDay >= verifyTime ? now.Date : now.Date.AddDays(-1);
                string dayKey = lastDay.ToString("yyyy-MM-dd", Invariant);
                // One check per day key unless forced.
                if (!Force && Setting("Zoho_ClockPushVerifyDone", "") == dayKey) return;

                int dailyLimit;
                if (!int.TryParse(Setting("Zoho_DailyApiLimit", "5000"), NumberStyles.Integer, Invariant, out dailyLimit) || dailyLimit < 0) dailyLimit = 5000;
                int reserve;
                if (!int.TryParse(Setting("Zoho_ApiReservePercent", "20"), NumberStyles.Integer, Invariant, out reserve)) reserve = 20;
                reserve = Math.Min(90, Math.Max(0, reserve));
                // Example: 5000 daily calls with 20 percent reserve leaves a budget of 4000;
                // reserve is clamped to 0..90.
                int budget = dailyLimit - dailyLimit * reserve / 100;
                // A daily limit of 0 switches the budget check off.
                if (dailyLimit > 0 && ZohoApiLimit.UsedToday() >= budget)
                {
                    if (ZohoApiLimit.FirstNotice("ZohoClockPushVerify " + dayKey))
                        _log("ZohoClockPushVerify", "Zoho check waits: the daily API budget is used (" + ZohoApiLimit.UsedToday().ToString() + " of " + budget.ToString() + ").");
                    return;
                }
                int days;
                if (!int.TryParse(Setting("Zoho_ClockPushVerifyDays", _lookbackDays.ToString(Invariant)), NumberStyles.Integer, Invariant, out days)) days = _lookbackDays;
                // Days are clamped to 1..lookback: with lookback 3, a setting of 7 becomes 3 and 0
                // becomes 1.
                days = Math.Max(1, Math.Min(days, Math.Max(1, _lookbackDays)));
                int maxResends;
                if (!int.TryParse(Setting("Zoho_ClockPushVerifyResends", "2"), NumberStyles.Integer, Invariant, out maxResends)) maxResends = 2;

                // With 3 days the check covers lastDay minus 2 through lastDay.
                DateTime firstDay = lastDay.AddDays(-(days - 1));
                // The last argument is the verify moment on lastDay, handed to the procedure with
                // the range and row cap.
                DataTable list = _procedure("Proc_TA_GetZohoClockPushVerifyList", new object[] { firstDay, lastDay, _maxPerRun, lastDay.Add(verifyTime) });
                // An empty list marks today as checked.
                if (list == null || list.Rows.Count == 0)
                {
                    SaveSetting("Zoho_ClockPushVerifyDone", dayKey);
                    return;
                }

                // Same base-path mapping as the constructor, read again so a changed setting
                // applies.
                string peopleApi = Setting("Zoho_PeopleApiUrl", "https://people.zoho.com/api").TrimEnd('/');
                string peopleV2 = peopleApi.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
                    && !peopleApi.EndsWith("/people/api", StringComparison.OrdinalIgnoreCase)
                    ? peopleApi.Substring(0, peopleApi.Length - 4) + "/people/api"
                    : peopleApi;
                string entriesUrl = Setting("Zoho_AttendanceEntriesUrl", peopleV2 + "/attendance/getAttendanceEntries");
                // The date format Zoho receives and answers in; default "dd-MMM-yyyy".
                string zohoDateFormat = Setting("Zoho_WFHDateFormat", "dd-MMM-yyyy");
                int maxSeconds;
                if (!int.TryParse(Setting("Zoho_ClockPushMaxSecondsPerCycle", "60"), NumberStyles.Integer, Invariant, out maxSeconds) || maxSeconds < 10) maxSeconds = 60;
                DateTime ceiling = Force ? DateTime.MaxValue : DateTime.Now.AddSeconds(maxSeconds);

                int asSent = 0, sentAgain = 0, different = 0, unreadable = 0, calls = 0;
                bool more = false;
                foreach (DataRow row in list.Rows)
                {
                    // Both time and budget are checked before each call; either stop leaves the
                    // day unchecked for the next cycle.
                    if (DateTime.Now >= ceiling) { more = true; break; }
                    if (dailyLimit > 0 && ZohoApiLimit.UsedToday() >= budget) { more = true; break; }
                    string code = Convert.ToString(row["EmployeeCodeId"], Invariant);
                    // The list rows are taken to carry a Zoho ID, which is always used as empId
                    // here.
                    string zohoId = Convert.ToString(row["ZohoEmployeeId"], Invariant).Trim();
                    DateTime day = Convert.ToDateTime(row["PunchDate"], Invariant).Date;
                    DateTime pushedIn = Convert.ToDateTime(row["PushedIn"], Invariant);
                    DateTime? pushedOut = row["PushedOut"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["PushedOut"], Invariant);
                    int resends = row["VerifyResends"] == DBNull.Value ? 0 : Convert.ToInt32(row["VerifyResends"], Invariant);
                    // Only the integer 1 counts as an approved regularization.
                    bool hasRegularization = row["HasRegularization"] != DBNull.Value && Convert.ToInt32(row["HasRegularization"], Invariant) == 1;
                    string url = entriesUrl + (entriesUrl.Contains("?") ? "&" : "?")
                        + "date=" + Uri.EscapeDataString(day.ToString(zohoDateFormat, Invariant))
                        + "&dateFormat=" + Uri.EscapeDataString(zohoDateFormat)
                        + "&empId=" + Uri.EscapeDataString(zohoId);
                    if (calls++ > 0 && _delayMs > 0) Thread.Sleep(_delayMs);

                    string body, error;
                    // Daily-limit and throttle answers stop the loop without marking the row;
                    // other failures are marked unread and counted.
                    if (!ReadZoho(url, out body, out error))
                    {
                        if (ZohoApiLimit.IsLimitResponse(error))
                        {
                            ZohoApiLimit.Reached();
                            more = true;
                            break;
                        }
                        if (IsThrottled(error)) { more = true; break; }
                        unreadable++;
                        MarkVerify(code, day, false, null, null, "Zoho check failed: " + error, false, false);
                        continue;
                    }

                    DateTime? zohoIn, zohoOut;
                    // JSON without entries can still be a valid empty day, which ReadZohoDay
                    // reports as success with both times null.
                    if (!ReadZohoDay(body, out zohoIn, out zohoOut, out error))
                    {
                        unreadable++;
                        MarkVerify(code, day, false, null, null, "Zoho check failed: " + error, false, false);
                        continue;
                    }
                    bool resendIn, resendOut;
                    string status = CompareWithZoho(pushedIn, pushedOut, zohoIn, zohoOut, resends, maxResends, hasRegularization, out resendIn, out resendOut);
                    MarkVerify(code, day, true, zohoIn, zohoOut, status, resendIn, resendOut);
                    // A row counts as sent again, as sent, or different, depending on the flags
                    // and the status text CompareWithZoho returns.
                    if (resendIn || resendOut) sentAgain++;
                    else if (status.StartsWith("OK", StringComparison.Ordinal)) asSent++;
                    else different++;
                }

                _log("ZohoClockPushVerify", "Zoho check " + firstDay.ToString("yyyy-MM-dd", Invariant) + " - " + lastDay.ToString("yyyy-MM-dd", Invariant)
                    + ": " + calls.ToString() + " call(s); as sent=" + asSent.ToString() + ", sent again=" + sentAgain.ToString()
                    + ", different (not sent again)=" + different.ToString() + ", not readable=" + unreadable.ToString()
                    + (more ? "; continues on the next cycle." : "."));
                // Setting Pending makes PushDue run again inside the current slot, so the
                // re-marked days are sent soon.
                if (sentAgain > 0) SaveSetting("Zoho_ClockPushPending", "1");
                // The day is done only when the loop finished and the list was below the cap.
                if (!more && list.Rows.Count < _maxPerRun) SaveSetting("Zoho_ClockPushVerifyDone", dayKey);
            }
            catch (Exception ex)
            {
                _log("ZohoClockPushVerify", "Zoho check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares what was sent with what Zoho holds for the day (to the minute). An earlier In or
        /// a later Out in Zoho is fine; a missing or later In / earlier Out is sent again unless the
        /// day has an approved regularization or was already sent again maxResends times.
        /// </summary>
        public static string CompareWithZoho(DateTime sentIn, DateTime? sentOut, DateTime? zohoIn, DateTime? zohoOut,
                                             int resends, int maxResends, bool hasRegularization, out bool resendIn, out bool resendOut)
        {
            // Both flags start false and are set only on the resend path.
            resendIn = false;
            resendOut = false;
            // Compares to the minute: sent 08:05:40 and Zoho 08:05 count as equal.
            DateTime sentInMinute = Minute(sentIn);
            // In is fine when Zoho holds one at or before the sent minute; a missing Zoho In is
            // not fine.
            bool inOk = zohoIn.HasValue && Minute(zohoIn.Value) <= sentInMinute;
            // Nothing to check when no Out was sent; otherwise Zoho needs an Out at or after the
            // sent minute.
            bool outOk = !sentOut.HasValue || zohoOut.HasValue && Minute(zohoOut.Value) >= Minute(sentOut.Value);
            string zohoText = "Zoho In " + Hm(zohoIn) + ", Out " + Hm(zohoOut);
            string deviceText = "device In " + Hm(sentIn) + ", Out " + Hm(sentOut);
            if (inOk && outOk)
            {
                // inOk guarantees zohoIn has a value here.
                bool earlierIn = Minute(zohoIn.Value) < sentInMinute;
                bool laterOut = sentOut.HasValue && zohoOut.HasValue && Minute(zohoOut.Value) > Minute(sentOut.Value);
                return "OK - " + zohoText + (earlierIn || laterOut
                    ? " (" + (earlierIn ? "earlier In" : "") + (earlierIn && laterOut ? " and " : "") + (laterOut ? "later Out" : "") + " from Zoho web / regularization)"
                    : " as sent");
            }
            // Names the failing part: "In", "Out" or "In and Out".
            string missing = (!inOk ? "In" : "") + (!inOk && !outOk ? " and " : "") + (!outOk ? "Out" : "");
            // An approved regularization stops any resend, even after zero resends.
            if (hasRegularization)
                return "Different - approved regularization in Zoho, not sent again: " + zohoText + "; " + deviceText;
            // With maxResends 2 and two resends done, the day is only reported.
            if (resends >= maxResends)
                return "Different after " + resends.ToString() + " re-send(s) - check in Zoho: " + zohoText + "; " + deviceText;
            // Only the failing half is flagged for resending.
            resendIn = !inOk;
            resendOut = !outOk;
            return "Sent again (" + missing + " not in Zoho): " + zohoText + "; " + deviceText;
        }

        /// <summary>Reads the earliest check-in and latest check-out of a getAttendanceEntries answer.</summary>
        public static bool ReadZohoDay(string body, out DateTime? firstIn, out DateTime? lastOut, out string error)
        {
            // Outputs are cleared first so every return leaves them defined.
            firstIn = null;
            lastOut = null;
            error = null;
            JToken root;
            try
            {
                // A body that is not JSON returns false with its first 200 characters as the
                // error.
                root = JToken.Parse(body);
            }
            catch (Exception)
            {
                error = "not JSON: " + Cut(body, 200);
                return false;
            }
            JArray entries = FindEntries(root, 0);
            if (entries == null)
            {
                // Without an entries array, a "Success" message, status 0, or text containing "no
                // record" or "no data" is read as a day with no entries; anything else is an
                // error.
                string text = Text(root, "response", "message") ?? Text(root, "message") ?? "";
                JToken status = root.SelectToken("response.status") ?? root.SelectToken("status");
                if (text.Equals("Success", StringComparison.OrdinalIgnoreCase)
                    || status != null && Convert.ToString(status, Invariant) == "0"
                    || text.IndexOf("no record", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("no data", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                error = Cut(body, 300);
                return false;
            }
            // Keeps the earliest check-in and latest check-out over all entries; times in none of
            // ZohoTimeFormats are skipped.
            foreach (JToken entry in entries)
            {
                DateTime time;
                if (TryZohoTime(Text(entry, "checkIn"), out time))
                    if (!firstIn.HasValue || time < firstIn.Value) firstIn = time;
                if (TryZohoTime(Text(entry, "checkOut"), out time))
                    if (!lastOut.HasValue || time > lastOut.Value) lastOut = time;
            }
            return true;
        }

        /// <summary>
        /// Searches for the first "entries" array at most five levels deep; for an array only its
        /// first element is searched.
        /// </summary>
        private static JArray FindEntries(JToken token, int depth)
        {
            if (token == null || depth > 4) return null;
            var array = token as JArray;
            if (array != null)
                return array.Count > 0 ? FindEntries(array[0], depth + 1) : null;
            var item = token as JObject;
            if (item == null) return null;
            var entries = item["entries"] as JArray;
            if (entries != null) return entries;
            // Properties are searched in document order and the first match wins.
            foreach (JProperty property in item.Properties())
            {
                JArray found = FindEntries(property.Value, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        private static bool TryZohoTime(string text, out DateTime time)
        {
            time = DateTime.MinValue;
            // Blank text and the placeholder "-" mean no time.
            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "-") return false;
            return DateTime.TryParseExact(text.Trim(), ZohoTimeFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out time);
        }

        /// <summary>
        /// Walks a property path through nested objects; any step that is not an object or is
        /// absent gives null, as does a JSON null at the end.
        /// </summary>
        private static string Text(JToken token, params string[] path)
        {
            foreach (string name in path)
            {
                var item = token as JObject;
                if (item == null) return null;
                token = item[name];
                if (token == null) return null;
            }
            return token.Type != JTokenType.Null ? token.ToString() : null;
        }

        private static DateTime Minute(DateTime t)
        {
            // Drops seconds and fractions; the result's Kind is Unspecified.
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
        }

        private static string Hm(DateTime? t)
        {
            return t.HasValue ? t.Value.ToString("HH:mm", Invariant) : "-";
        }

        /// <summary>
        /// Null becomes "", and longer text is cut to max characters.
        /// </summary>
        private static string Cut(string text, int max)
        {
            text = text ?? "";
            return text.Length <= max ? text : text.Substring(0, max);
        }

        /// <summary>
        /// GET counterpart of SendDay with the same two-attempt token retry; body holds the answer
        /// on success.
        /// </summary>
        private bool ReadZoho(string url, out string body, out string error)
        {
            body = null;
            error = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                string token = GetAccessToken();
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    HttpWebRequest http = CreateRequest(url);
                    // CreateRequest sets POST, so the method is changed here.
                    http.Method = "GET";
                    ZohoApiLimit.CountCall();
                    http.Headers["Authorization"] = "Zoho-oauthtoken " + token;
                    using (var response = (HttpWebResponse)http.GetResponse())
                        body = ReadBody(response);
                    // Only bodies under 2000 characters are checked for limit or throttle text, so
                    // a long entries answer is taken as data.
                    bool limit = body.Length < 2000 && ZohoApiLimit.IsLimitResponse(body);
                    bool throttled = !limit && body.Length < 2000 && IsThrottled(body);
                    ZohoApiCallLog.Write("ClockPushVerify", "GET", url, 200,
                        limit ? "DailyLimit" : throttled ? "Throttled" : "OK",
                        limit || throttled ? 0 : ZohoApiCallLog.CountRecords(url, body),
                        watch.ElapsedMilliseconds, limit || throttled ? body : null, null);
                    if (limit || throttled)
                    {
                        error = body;
                        return false;
                    }
                    return true;
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    {
                        ZohoApiCallLog.Write("ClockPushVerify", "GET", url, 401, "Error", 0, watch.ElapsedMilliseconds, "Access token refused; retried with a new token.", null);
                        InvalidateAccessToken(token);
                        response.Close();
                        continue;
                    }
                    error = "Zoho HTTP " + (response != null
                        ? ((int)response.StatusCode).ToString(Invariant) + ": " + ReadBody(response)
                        : ex.Message);
                    ZohoApiCallLog.Write("ClockPushVerify", "GET", url, response != null ? (int?)(int)response.StatusCode : null,
                        ZohoApiLimit.IsLimitResponse(error) ? "DailyLimit" : response != null && (int)response.StatusCode == 429 ? "Throttled" : "Error",
                        0, watch.ElapsedMilliseconds, error, null);
                    return false;
                }
            }
            error = "Zoho rejected the refreshed access token.";
            return false;
        }

        /// <summary>
        /// The status is cut to 500 characters; a failed write is logged and swallowed so the check
        /// continues.
        /// </summary>
        private void MarkVerify(string code, DateTime date, bool read, DateTime? zohoIn, DateTime? zohoOut, string status, bool resendIn, bool resendOut)
        {
            try
            {
                _procedure("Proc_TA_MarkZohoClockPushVerify", new object[]
                {
                    code, date, read,
                    zohoIn.HasValue ? (object)zohoIn.Value : DBNull.Value,
                    zohoOut.HasValue ? (object)zohoOut.Value : DBNull.Value,
                    Cut(status, 500), resendIn, resendOut
                });
            }
            catch (Exception ex)
            {
                _log("ZohoClockPushVerify", "Zoho check of " + code + " " + date.ToString("yyyy-MM-dd", Invariant)
                    + " not saved (run 29_ZohoPushAllDeviceDaysVerify.sql): " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether a scheduled run is due; with no slots it is always due and slot stays
        /// null.
        /// </summary>
        private bool PushDue(List<PushSlot> slots, out string slot, out DateTime slotEnd)
        {
            slot = null;
            slotEnd = DateTime.MaxValue;
            if (slots.Count == 0) return true;
            DateTime slotStart;
            if (!OpenSlot(slots, DateTime.Now, out slotStart, out slotEnd)) return false;
            slot = slotStart.ToString("yyyy-MM-dd HH:mm", Invariant);
            // Due when this slot has not been served yet, or a pending flag asks for another pass;
            // for example slot "… 13:00" already saved as last slot runs again only while Pending
            // is "1".
            return Setting("Zoho_ClockPushLastSlot", "") != slot || Setting("Zoho_ClockPushPending", "") == "1";
        }

        /// <summary>
        /// Reads a schedule such as "08:00-08:30, 13:00" (a single time opens a slot of
        /// DefaultSlotMinutes minutes); parts that cannot be read are added to errors.
        /// </summary>
        public static List<PushSlot> ParseSlots(string schedule, List<string> errors)
        {
            var slots = new List<PushSlot>();
            int number = 0;
            // Commas, semicolons and line breaks separate slots; slots are numbered from 1 for
            // error messages.
            foreach (string raw in (schedule ?? "").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                number++;
                // An en dash is accepted as the range separator.
                string[] times = part.Replace('–', '-').Split('-');
                DateTime start = DateTime.MinValue;
                DateTime end = DateTime.MinValue;
                // More than one dash, or any unreadable time, makes the part unreadable.
                bool readable = times.Length <= 2
                    && DateTime.TryParseExact(times[0].Trim(), SlotTimeFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out start)
                    && (times.Length == 1 || DateTime.TryParseExact(times[1].Trim(), SlotTimeFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out end));
                if (!readable)
                {
                    if (errors != null) errors.Add("Slot " + number.ToString() + " (" + part + ") is not HH:mm-HH:mm.");
                    continue;
                }
                TimeSpan from = start.TimeOfDay;
                // A single time lasts DefaultSlotMinutes, wrapping past midnight: "23:58" gives
                // (1438 + 3) % 1440 = 1, so 23:58-00:01.
                TimeSpan to = times.Length == 1 ? TimeSpan.FromMinutes((from.TotalMinutes + DefaultSlotMinutes) % 1440) : end.TimeOfDay;
                // A zero-length slot is rejected; an end before the start is allowed and means
                // past midnight.
                if (to == from)
                {
                    if (errors != null) errors.Add("Slot " + number.ToString() + " (" + part + ") ends when it starts.");
                    continue;
                }
                slots.Add(new PushSlot { Start = from, End = to });
            }
            return slots;
        }

        /// <summary>Finds the slot open at now (a slot may run past midnight).</summary>
        public static bool OpenSlot(List<PushSlot> slots, DateTime now, out DateTime start, out DateTime end)
        {
            // Tries each slot starting today and yesterday; for 23:00-01:00 at 00:30, the start
            // yesterday 23:00 with end today 01:00 contains now.
            foreach (PushSlot slot in slots)
            {
                for (int back = 0; back <= 1; back++)
                {
                    DateTime day = now.Date.AddDays(-back);
                    start = day + slot.Start;
                    end = day + slot.End;
                    // An end at or before the start moves to the next day.
                    if (end <= start) end = end.AddDays(1);
                    // The start is inclusive and the end exclusive; the first matching slot wins.
                    if (start <= now && now < end) return true;
                }
            }
            // Both outputs are MinValue when no slot is open.
            start = DateTime.MinValue;
            end = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Reports whether a slot is open now without logging parse errors.
        /// </summary>
        public static bool SlotOpenNow()
        {
            DateTime start, end;
            List<PushSlot> slots = ParseSlots(Setting("Zoho_ClockPushSchedule", ""), null);
            return slots.Count > 0 && OpenSlot(slots, DateTime.Now, out start, out end);
        }

        /// <summary>
        /// Reads the schedule and logs its parse errors once per distinct schedule text.
        /// </summary>
        private List<PushSlot> ReadSlots()
        {
            string schedule = Setting("Zoho_ClockPushSchedule", "");
            var errors = new List<string>();
            List<PushSlot> slots = ParseSlots(schedule, errors);
            if (errors.Count > 0 && _slotWarning != schedule)
            {
                _slotWarning = schedule;
                _log("ZohoClockPush", "Push time slots: " + string.Join(" ", errors.ToArray())
                    + (slots.Count == 0 ? " No slot can be read: the push runs every collection cycle." : " Those parts are ignored."));
            }
            return slots;
        }

        /// <summary>
        /// Records the served slot and whether work is left; the pending flag is saved even without
        /// a slot.
        /// </summary>
        private void FinishSlot(bool pending)
        {
            if (_slot != null) SaveSetting("Zoho_ClockPushLastSlot", _slot);
            SaveSetting("Zoho_ClockPushPending", pending ? "1" : "");
            if (_slot != null)
                _log("ZohoClockPush", "Scheduled push " + _slot + (pending ? " - more pending, continues on the next cycle." : " done."));
        }

        /// <summary>
        /// Unchanged values are not written; new values go to the in-memory override first and
        /// then, if possible, to the save callback.
        /// </summary>
        private void SaveSetting(string key, string value)
        {
            if (Setting(key, "") == value) return;
            ZohoConfigStore.Override(key, value);
            if (_saveSetting == null) return;
            try { _saveSetting(key, value); }
            catch (Exception ex) { _log("ZohoClockPush", "Could not save " + key + ": " + ex.Message); }
        }

        private void SaveLastComplete(DateTime day)
        {
            // Only the date part is stored; writing the same day again is skipped.
            string value = day.ToString("yyyy-MM-dd", Invariant);
            if (Setting("Zoho_ClockPushLastComplete", "") == value) return;
            ZohoConfigStore.Override("Zoho_ClockPushLastComplete", value);
            if (_saveSetting == null) return;
            try { _saveSetting("Zoho_ClockPushLastComplete", value); }
            catch (Exception ex) { _log("ZohoClockPush", "Could not save Zoho_ClockPushLastComplete: " + ex.Message); }
        }

        internal static bool IsThrottled(string message)
        {
            return ZohoApiLimit.IsThrottleResponse(message);
        }

        /// <summary>
        /// Reads a push answer: success unless a JSON status other than "0" or "success" is
        /// present, or the message is "Error"; message gets Zoho's text or errors, first capped at
        /// 500 characters.
        /// </summary>
        internal static bool ParseResult(string body, out string message)
        {
            message = (body ?? "").Trim();
            if (message.Length > 500) message = message.Substring(0, 500);
            try
            {
                JObject root = JObject.Parse(body);
                // Answers wrapped in "response" and bare ones are read the same way.
                JToken response = root["response"] ?? root;
                string text = (string)response["message"];
                JToken status = response["status"];
                // && binds tighter than ||: a non-null status such as "1" refuses, and so does a
                // message of "Error" whatever the status.
                bool refused = status != null && status.Type != JTokenType.Null
                    && Convert.ToString(status, Invariant) != "0"
                    && !string.Equals(Convert.ToString(status, Invariant), "success", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "Error", StringComparison.OrdinalIgnoreCase);
                if (refused)
                {
                    JToken errors = response["errors"];
                    message = "Zoho refused it: " + (errors != null ? errors.ToString(Formatting.None) : message);
                    return false;
                }
                // A successful answer without a message reports "OK".
                message = text ?? "OK";
                return true;
            }
            catch (Exception)
            {
                // A body that is not a JSON object counts as success unless it contains "error";
                // an empty body therefore counts as success.
                return message.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        /// <summary>
        /// Credentials are read for each call; the delegate handed to ZohoAccessTokenCache.Get
        /// posts a refresh-token grant to the accounts URL and returns the raw answer.
        /// </summary>
        private string GetAccessToken()
        {
            string clientId, clientSecret, refreshToken;
            ZohoConfigStore.GetCredentials(Module, out clientId, out clientSecret, out refreshToken);
            return ZohoAccessTokenCache.Get(_accountsUrl, clientId, clientSecret, refreshToken, () =>
            {
                string form = "refresh_token=" + Uri.EscapeDataString(refreshToken)
                    + "&client_id=" + Uri.EscapeDataString(clientId)
                    + "&client_secret=" + Uri.EscapeDataString(clientSecret)
                    + "&grant_type=refresh_token";
                HttpWebRequest http = CreateRequest(_accountsUrl + "/oauth/v2/token");
                http.ContentType = "application/x-www-form-urlencoded";
                // The form is sent as UTF-8 bytes with an exact content length.
                byte[] data = Encoding.UTF8.GetBytes(form);
                http.ContentLength = data.Length;
                using (Stream stream = http.GetRequestStream())
                    stream.Write(data, 0, data.Length);
                try
                {
                    using (var response = (HttpWebResponse)http.GetResponse())
                        return ReadBody(response);
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    // The token endpoint's body, when present, goes into the exception text.
                    throw new Exception("Zoho token HTTP error: " + (response != null ? ReadBody(response) : ex.Message), ex);
                }
            });
        }

        /// <summary>
        /// Reads the same credentials so the cache entry matched is the one GetAccessToken used.
        /// </summary>
        private void InvalidateAccessToken(string rejectedToken)
        {
            string clientId, clientSecret, refreshToken;
            ZohoConfigStore.GetCredentials(Module, out clientId, out clientSecret, out refreshToken);
            ZohoAccessTokenCache.Invalidate(_accountsUrl, clientId, clientSecret, refreshToken, rejectedToken);
        }

        private static HttpWebRequest CreateRequest(string url)
        {
            // Adds TLS 1.2 to the protocols already enabled rather than replacing them.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | ServicePointManager.SecurityProtocol;
            var http = (HttpWebRequest)WebRequest.Create(url);
            // POST by default; ReadZoho switches to GET.
            http.Method = "POST";
            // 60-second timeout; KeepAlive off opens a new connection for each request.
            http.Timeout = 60000;
            http.KeepAlive = false;
            http.Accept = "application/json";
            return http;
        }

        private static string ReadBody(HttpWebResponse response)
        {
            // The body is read as UTF-8 whatever the response declares.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static string Setting(string key, string fallback)
        {
            string value = ZohoConfigStore.Get(key);
            // Blank or whitespace values give the fallback; others are trimmed, so Setting(key,
            // "") returns "" when unset.
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }

        /// <summary>One push time slot (time of day; End may be past midnight).</summary>
        public struct PushSlot
        {
            /// <summary>
            /// Time of day the slot opens.
            /// </summary>
            public TimeSpan Start;
            /// <summary>
            /// Time of day the slot closes; earlier than Start means the next day.
            /// </summary>
            public TimeSpan End;

            public override string ToString()
            {
                // Prints as "HH:mm-HH:mm", for example "23:58-00:01".
                return new DateTime(1, 1, 1).Add(Start).ToString("HH:mm", Invariant) + "-"
                    + new DateTime(1, 1, 1).Add(End).ToString("HH:mm", Invariant);
            }
        }
    }
}
