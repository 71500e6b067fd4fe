/*
 * Copies Zoho work-from-home days and approved regularizations into manual time-entry lines
 * through stored procedures, then marks each source record so later runs skip it. Post is the
 * entry point. It fetches the year setting and runs the WFH pass, using either fixed times or the
 * logged first and last times. It then runs the regularization pass, which also removes claims
 * that are no longer approved, and finally approves pending connector lines when the status
 * follows Zoho. All database work goes through the injected procedure delegate and all reporting
 * through the injected log delegate. Settings are read once in the constructor, while the two
 * static flags are shared across instances and runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;

namespace RenvelioCollectRawConsole
{
    /// <summary>
    /// Turns Zoho People entries into Manual Time Entry lines.
    ///
    ///   For every pending Zoho WFH day in the lookback window, if there is no manual entry for that employee and
    ///   day, an In and an Out line are inserted (IN 09:00, OUT 18:00 by default, or the times from the Zoho WFH
    ///   log) and the Zoho record is marked, so it is not posted twice.
    ///
    /// A day is skipped when the employee has no shift that day. Those days stay unmarked and are retried next
    /// cycle, hence the lookback.
    ///
    /// Zoho regularizations become manual lines too: a claim with a check-in gets an In punch, one with a
    /// check-out gets an Out punch. A regularization day without a shift can get one allocated. Regularizations
    /// that are no longer approved in Zoho are removed again.
    ///
    /// With the status AsZoho the lines are posted Approved, and after each run the connector's pending lines
    /// that come from approved Zoho requests are approved.
    /// </summary>
    public sealed class ZohoWfhManualEntryPoster
    {
        /// <summary>
        /// Receives a source tag and a message; outcomes and caught failures are reported here
        /// instead of being thrown out of Post.
        /// </summary>
        private readonly Action<string, string> _log;
        /// <summary>
        /// Runs a stored procedure by name with positional arguments and returns its result table,
        /// so the argument order in each call must match that procedure's parameter list.
        /// </summary>
        private readonly Func<string, object[], DataTable> _procedure;

        private readonly bool _enabled;
        /// <summary>
        /// Held in the 12-hour "hh:mm:ss tt" text produced by ParseTime, not the "HH:mm" text that
        /// the log and regularization paths send.
        /// </summary>
        private readonly string _inTime;
        private readonly string _outTime;
        /// <summary>
        /// The status written on every inserted line; it is "Approved" whenever the setting is
        /// AsZoho.
        /// </summary>
        private readonly string _status;
        private readonly int _userId;
        private readonly int _entranceId;
        private readonly string _inPunchType;
        private readonly string _outPunchType;
        private readonly int _lookbackDays;
        private readonly int _maxPerRun;
        private readonly bool _skipDaysWithoutShift;
        private readonly bool _fromZohoLog;
        /// <summary>
        /// Comma-joined modes sent to the log query: "Web,Mobile", "Web", "Mobile", or empty when
        /// both toggles are "false".
        /// </summary>
        private readonly string _punchModes;
        private readonly bool _followZoho;

        private readonly bool _regEnabled;
        private readonly bool _regAllocateShift;
        /// <summary>
        /// The only mutable instance field: reset at the start of each regularization pass and
        /// raised for each day whose shift the allocation procedure reports as newly allocated, for
        /// the summary line.
        /// </summary>
        private int _shiftsAllocated;
        private readonly int _regLookbackDays;
        private readonly string _regApprovedValues;

        // Set after the first logged failure, so a missing script or procedure is reported once
        // rather than on every scheduler pass.
        private static bool _script24MissingLogged;
        /// <summary>
        /// Both flags are static, so suppression holds across all instances for the life of the
        /// process; the first is shared by the regularization query and the approval step, so a
        /// failure in one silences the other's message.
        /// </summary>
        private static bool _logProcMissingLogged;

        /// <summary>
        /// All settings are read here, so a bad value fails construction: a non-numeric id,
        /// lookback or limit throws from int.Parse, and an unreadable time throws
        /// ConfigurationErrorsException.
        /// </summary>
        public ZohoWfhManualEntryPoster(Action<string, string> log, Func<string, object[], DataTable> procedure)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (procedure == null) throw new ArgumentNullException("procedure");

            _log = log;
            _procedure = procedure;

            // The WFH pass needs the exact word "true" in any case, whereas the regularization,
            // allocation, shift-skip and mode toggles below stay on unless set to "false"; a value
            // such as "yes" therefore turns WFH off but leaves those on.
            _enabled = string.Equals(Setting("Zoho_WFHManualEntryEnabled", "true"), "true", StringComparison.OrdinalIgnoreCase);
            // Example: "09:00" is stored as "09:00:00 AM", and the default out time "18:00" as
            // "06:00:00 PM".
            _inTime = ParseTime(Setting("Zoho_WFHManualInTime", "09:00"), "Zoho_WFHManualInTime");
            _outTime = ParseTime(Setting("Zoho_WFHManualOutTime", "18:00"), "Zoho_WFHManualOutTime");
            string statusSetting = Setting("Zoho_WFHManualEntryStatus", "AsZoho");
            // AsZoho: lines are posted Approved and pending connector lines are approved after each run.
            // Any other setting is used as the fixed status.
            _followZoho = string.Equals(statusSetting, "AsZoho", StringComparison.OrdinalIgnoreCase);
            _status = _followZoho ? "Approved" : statusSetting;
            _regEnabled = !string.Equals(Setting("Zoho_RegManualEntryEnabled", "true"), "false", StringComparison.OrdinalIgnoreCase);
            _regLookbackDays = int.Parse(Setting("Zoho_RegLookbackDays", "90"), Invariant);
            _regApprovedValues = Setting("Zoho_RegApprovedValues", "Approved");
            _regAllocateShift = !string.Equals(Setting("Zoho_RegAllocateShift", "true"), "false", StringComparison.OrdinalIgnoreCase);
            _userId = int.Parse(Setting("Zoho_WFHManualEntryUserId", "1"), Invariant);
            _entranceId = int.Parse(Setting("Zoho_WFHManualEntranceId", "1"), Invariant);
            _inPunchType = Setting("Zoho_WFHManualInPunchType", "IN");
            _outPunchType = Setting("Zoho_WFHManualOutPunchType", "Out");
            _lookbackDays = int.Parse(Setting("Zoho_WFHManualLookbackDays", "30"), Invariant);
            _maxPerRun = int.Parse(Setting("Zoho_WFHManualMaxPerRun", "200"), Invariant);
            _skipDaysWithoutShift = !string.Equals(Setting("Zoho_WFHManualSkipDaysWithoutShift", "true"), "false", StringComparison.OrdinalIgnoreCase);
            // Any value other than "Fixed", including an unknown word, selects the Zoho log as the
            // time source.
            _fromZohoLog = !string.Equals(Setting("Zoho_WFHManualTimeSource", "ZohoLog"), "Fixed", StringComparison.OrdinalIgnoreCase);

            // Web and Mobile are each included unless their toggle is "false", and Web always
            // comes first in the joined text.
            List<string> modes = new List<string>();
            if (!string.Equals(Setting("Zoho_WFHManualUseWeb", "true"), "false", StringComparison.OrdinalIgnoreCase)) modes.Add("Web");
            if (!string.Equals(Setting("Zoho_WFHManualUseMobile", "true"), "false", StringComparison.OrdinalIgnoreCase)) modes.Add("Mobile");
            _punchModes = string.Join(",", modes.ToArray());
        }

        /// <summary>
        /// Reports only the WFH toggle, using the same exact-"true" test as the constructor; the
        /// regularization toggle is not consulted.
        /// </summary>
        public static bool IsEnabled()
        {
            return string.Equals(Setting("Zoho_WFHManualEntryEnabled", "true"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public void Post()
        {
            // With both passes off nothing runs, not even the approval step.
            if (!_enabled && !_regEnabled) return;

            string yearSettingsId;
            try
            {
                // Every insert needs the year setting; if this call throws or yields no row, the
                // run is logged and abandoned before any pass starts.
                yearSettingsId = FirstCell(_procedure("Proc_TA_SelectYearSetting", new object[0]), "YearSettings_Id");
                if (yearSettingsId == null) throw new InvalidOperationException("Proc_TA_SelectYearSetting returned no year setting; cannot post Manual Time Entry.");
            }
            catch (Exception exception)
            {
                _log("ZohoWfhManualEntry", "Manual Time Entry posting failed: " + exception.Message);
                return;
            }

            // The WFH pass catches its own errors, so a failure there does not stop the
            // regularization pass; approval runs last, after this run's inserts.
            if (_enabled) PostWfh(yearSettingsId);
            if (_regEnabled) PostRegularizations(yearSettingsId);
            if (_followZoho) ApproveZohoEntries();
        }

        private void PostWfh(string yearSettingsId)
        {
            try
            {
                DateTime today = DateTime.Today;
                // The log-based path replaces the fixed-time path entirely; the code below runs
                // only when the time source is "Fixed".
                if (_fromZohoLog) { PostFromZohoLog(yearSettingsId, today); return; }

                DataTable pending = _procedure("Proc_TA_GetZohoWfhManualEntryPending",
                    new object[] { today.AddDays(-_lookbackDays), today, _maxPerRun });
                if (pending == null || pending.Rows.Count == 0) return;

                // The In side takes the first punch type mapped to the In terminal, while the Out
                // side must find one whose value is "Out"; either lookup throwing ends the pass
                // through the outer catch.
                int inReaderId = ResolvePunchTypeId("In", "I", null);
                int outReaderId = ResolvePunchTypeId("Out", "O", "Out");

                int posted = 0, existing = 0, noShift = 0, failed = 0;
                foreach (DataRow row in pending.Rows)
                {
                    string zohoRecordId = Convert.ToString(row["ZohoRecordId"], Invariant);
                    string employeeCode = Convert.ToString(row["EmployeeCodeId"], Invariant);
                    DateTime entryDate = Convert.ToDateTime(row["EntryDate"], Invariant).Date;
                    try
                    {
                        // Any outcome other than Posted or Existing is counted as no shift.
                        string outcome = PostDay(zohoRecordId, employeeCode, entryDate, yearSettingsId, inReaderId, outReaderId);
                        if (outcome == "Posted") posted++;
                        else if (outcome == "Existing") existing++;
                        else noShift++;
                    }
                    catch (Exception exception)
                    {
                        // A failed day is counted and logged but not marked, so the next run picks
                        // it up again.
                        failed++;
                        _log("ZohoWfhManualEntry", "Could not post WFH day " + employeeCode + " " + entryDate.ToString("yyyy-MM-dd", Invariant)
                            + " (Zoho record " + zohoRecordId + "); it will be retried next cycle. " + exception.Message);
                    }
                }

                _log("ZohoWfhManualEntry", "WFH Manual Time Entry run: posted=" + posted + ", already existed=" + existing + ", no shift allocated=" + noShift
                    + ", failed=" + failed + ".");
            }
            catch (Exception exception)
            {
                // Logs the whole exception, stack included, unlike the per-day messages, which
                // carry only the message text.
                _log("ZohoWfhManualEntry", "WFH Manual Time Entry posting failed: " + exception);
            }
        }

        /// <summary>
        /// Posts from the Zoho WFH log: one In punch at the first logged time and one Out punch at the last
        /// (Web and/or Mobile, per the toggles). A side without a logged time gets no punch. A day that already
        /// has a manual entry is marked existing and not posted again.
        /// </summary>
        private void PostFromZohoLog(string yearSettingsId, DateTime today)
        {
            // No mode chosen anywhere: post nothing. The day is not marked, so it posts normally the moment a
            // mode is chosen again.
            if (_punchModes.Length == 0)
            {
                _log("ZohoWfhManualEntry", "WFH Manual Time Entry from the Zoho log: no punch mode selected (Web / Mobile) on the Zoho screen; nothing posted.");
                return;
            }

            DataTable pending;
            try
            {
                // The window ends yesterday, so today is left out and only days that have passed
                // are read; the mode list filters which logged punches count.
                pending = _procedure("Proc_TA_GetZohoWfhLogPending",
                    new object[] { today.AddDays(-_lookbackDays), today.AddDays(-1), _punchModes, _maxPerRun });
            }
            catch (Exception exception)
            {
                // Any exception from the query is reported as the log procedure being absent, only
                // once per process, and the pass returns quietly.
                if (!_logProcMissingLogged)
                {
                    _logProcMissingLogged = true;
                    _log("ZohoWfhManualEntry", "WFH Manual Time Entry from the Zoho log needs 22_ZohoWfhManualEntryFromLog.sql on this database. " + exception.Message);
                }
                return;
            }
            if (pending == null || pending.Rows.Count == 0) return;

            // Resolved only when rows exist, so a run with nothing pending needs no terminal
            // setup.
            int inReaderId = ResolvePunchTypeId("In", "I", null);
            int outReaderId = ResolvePunchTypeId("Out", "O", "Out");

            int posted = 0, existing = 0, noShift = 0, failed = 0;
            foreach (DataRow row in pending.Rows)
            {
                string zohoRecordId = Convert.ToString(row["ZohoRecordId"], Invariant);
                string employeeCode = Convert.ToString(row["EmployeeCodeId"], Invariant);
                DateTime entryDate = Convert.ToDateTime(row["EntryDate"], Invariant).Date;
                try
                {
                    // A null FirstIn or LastOut means that side has no logged time, and PostLogDay
                    // then leaves that punch out.
                    DateTime? firstIn = row.IsNull("FirstIn") ? (DateTime?)null : Convert.ToDateTime(row["FirstIn"], Invariant);
                    DateTime? lastOut = row.IsNull("LastOut") ? (DateTime?)null : Convert.ToDateTime(row["LastOut"], Invariant);
                    string inMode = row.IsNull("InMode") ? null : Convert.ToString(row["InMode"], Invariant);
                    string outMode = row.IsNull("OutMode") ? null : Convert.ToString(row["OutMode"], Invariant);
                    string wfhFrom = Convert.ToString(row["WfhFrom"], Invariant);

                    string outcome = PostLogDay(zohoRecordId, employeeCode, entryDate, yearSettingsId,
                        inReaderId, outReaderId, firstIn, lastOut, inMode, outMode, wfhFrom);
                    if (outcome == "Posted") posted++;
                    else if (outcome == "Existing") existing++;
                    else noShift++;
                }
                catch (Exception exception)
                {
                    failed++;
                    _log("ZohoWfhManualEntry", "Could not post WFH day " + employeeCode + " " + entryDate.ToString("yyyy-MM-dd", Invariant)
                        + " from the Zoho log; it will be retried next cycle. " + exception.Message);
                }
            }

            _log("ZohoWfhManualEntry", "WFH Manual Time Entry from the Zoho log (" + _punchModes.Replace(",", " + ")
                + " punches): posted=" + posted + ", already had a manual entry=" + existing + ", no shift allocated=" + noShift + ", failed=" + failed + ".");
        }

        /// <summary>
        /// One WFH day from the Zoho log: a logged time becomes that punch's timestamp, a side with no logged
        /// time is left out.
        /// </summary>
        private string PostLogDay(string zohoRecordId, string employeeCode, DateTime entryDate, string yearSettingsId,
            int inReaderId, int outReaderId, DateTime? firstIn, DateTime? lastOut, string inMode, string outMode, string wfhFrom)
        {
            // The invariant culture keeps "/" as the separator whatever the machine culture.
            string date = entryDate.ToString("MM/dd/yyyy", Invariant);
            // 24-hour text, e.g. a first punch at 9:05 in the evening gives "21:05".
            string inTimeValue = firstIn.HasValue ? firstIn.Value.ToString("HH:mm", Invariant) : null;
            string outTimeValue = lastOut.HasValue ? lastOut.Value.ToString("HH:mm", Invariant) : null;
            // The logged times, stored with the mark.
            object zohoInTime = firstIn.HasValue ? (object)firstIn.Value.TimeOfDay : null;
            object zohoOutTime = lastOut.HasValue ? (object)lastOut.Value.TimeOfDay : null;

            if (_skipDaysWithoutShift)
            {
                string shiftId = FirstCell(_procedure("Proc_TA_SelectShiftId",
                    new object[] { employeeCode, entryDate.Year.ToString(Invariant), entryDate.Month.ToString(Invariant), entryDate.Day.ToString(Invariant) }), null);
                int shiftValue;
                // No row, a non-integer, or a zero shift id all count as no shift; the day is
                // returned unmarked, so a later run sees it again.
                if (shiftId == null || !int.TryParse(shiftId, NumberStyles.Integer, Invariant, out shiftValue) || shiftValue == 0)
                    return "NoShift";
            }

            // Only the sides the log has times for are checked for an existing manual entry.
            string existingEntryId = FirstCell(_procedure("Proc_TA_CheckManualEntry",
                new object[] { employeeCode, inTimeValue != null ? date : " ", inTimeValue ?? " ", outTimeValue != null ? date : " ", outTimeValue ?? " " }), "ManualEntry");
            int existingEntryIdValue;
            if (existingEntryId != null && int.TryParse(existingEntryId, NumberStyles.Integer, Invariant, out existingEntryIdValue) && existingEntryIdValue > 0)
            {
                // Existing days are marked with the logged times and modes too, so they leave the
                // pending set without anything being inserted.
                _procedure("Proc_TA_MarkZohoWfhLogEntry", new object[] { zohoRecordId, entryDate, employeeCode, "Existing",
                    zohoInTime, zohoOutTime, inMode, outMode, wfhFrom });
                return "Existing";
            }

            // Example: a record starting "WFH-SHIFT-" with In mode Web and Out mode Mobile gives
            // "WFH - Zoho log (In: Web, Out: Mobile)"; record "77" with only an In time and no
            // mode gives "WFH - Zoho 77 (In: Zoho)".
            string reason = "WFH - Zoho " + (zohoRecordId.StartsWith("WFH-SHIFT-", StringComparison.Ordinal) ? "log" : zohoRecordId)
                + " (" + (inTimeValue != null ? "In: " + (inMode ?? "Zoho") : "") + (inTimeValue != null && outTimeValue != null ? ", " : "")
                + (outTimeValue != null ? "Out: " + (outMode ?? "Zoho") : "") + ")";
            // One timestamp is shared by both lines of the day.
            DateTime createdDate = DateTime.Now;
            if (inTimeValue != null)
            {
                // The In line fills the in date, time, punch type and reader slots, leaving the
                // out slots blank and the out reader 0; the Out line below mirrors this.
                _procedure("Proc_TA_InsertManualTimeEntry", new object[] { employeeCode, entryDate, date, inTimeValue,
                    _inPunchType, "", "", "", inReaderId, 0, reason,
                    0, _status, createdDate, _userId, yearSettingsId, 0, 0 });
            }
            if (outTimeValue != null)
            {
                _procedure("Proc_TA_InsertManualTimeEntry", new object[] { employeeCode, entryDate, "", "",
                    "", date, outTimeValue, _outPunchType,
                    0, outReaderId, reason,
                    0, _status, createdDate, _userId, yearSettingsId, 0, 0 });
            }

            // Marking comes after the inserts, so a throw from either insert leaves the day
            // unmarked for retry. When neither time is present, no line is inserted, yet the day
            // is still marked Posted.
            _procedure("Proc_TA_MarkZohoWfhLogEntry", new object[] { zohoRecordId, entryDate, employeeCode, "Posted",
                zohoInTime, zohoOutTime, inMode, outMode, wfhFrom });
            return "Posted";
        }

        /// <summary>
        /// One WFH day -> one full In + Out pair. Returns NoShift when the employee has no shift that day, so
        /// the day stays unmarked and is retried on a later cycle.
        /// </summary>
        private string PostDay(string zohoRecordId, string employeeCode, DateTime entryDate, string yearSettingsId, int inReaderId, int outReaderId)
        {
            string date = entryDate.ToString("MM/dd/yyyy", Invariant);

            if (_skipDaysWithoutShift)
            {
                string shiftId = FirstCell(_procedure("Proc_TA_SelectShiftId",
                    new object[] { employeeCode, entryDate.Year.ToString(Invariant),
                    entryDate.Month.ToString(Invariant), entryDate.Day.ToString(Invariant) }), null);
                int shiftValue;
                if (shiftId == null || !int.TryParse(shiftId, NumberStyles.Integer, Invariant, out shiftValue) || shiftValue == 0)
                {
                    // No shift: post nothing, the day is retried later.
                    return "NoShift";
                }
            }

            // Checks both sides at the configured fixed times, in the same 12-hour text the
            // inserts below use.
            string existingEntryId = FirstCell(_procedure("Proc_TA_CheckManualEntry",
                new object[] { employeeCode, date, _inTime, date, _outTime }), "ManualEntry");
            int existingEntryIdValue;
            if (existingEntryId != null && int.TryParse(existingEntryId, NumberStyles.Integer, Invariant, out existingEntryIdValue) && existingEntryIdValue > 0)
            {
                // This mark stores only the outcome, with no times or modes, unlike the log path.
                Mark(zohoRecordId, entryDate, employeeCode, "Existing");
                return "Existing";
            }

            // e.g. "WFH - Zoho 77".
            string reason = "WFH - Zoho " + zohoRecordId;
            DateTime createdDate = DateTime.Now;

            // Both lines carry the fixed times; the Out line leaves the in slots blank and the In
            // line leaves the out slots blank.
            _procedure("Proc_TA_InsertManualTimeEntry", new object[] { employeeCode, entryDate, date, _inTime,
                _inPunchType, "", "", "", inReaderId, 0, reason,
                0, _status, createdDate, _userId, yearSettingsId, 0, 0 });
            _procedure("Proc_TA_InsertManualTimeEntry", new object[] { employeeCode, entryDate, "", "",
                "", date, _outTime, _outPunchType,
                0, outReaderId, reason,
                0, _status, createdDate, _userId, yearSettingsId, 0, 0 });

            // Reached only after both inserts succeed; a throw before this point leaves the day
            // unmarked for retry.
            Mark(zohoRecordId, entryDate, employeeCode, "Posted");
            return "Posted";
        }

        /// <summary>
        /// Zoho regularizations in the approved states become manual lines: a claim with a check-in gets an In
        /// punch at that time, one with a check-out gets an Out punch. Dated by the claim day; a day with no
        /// shift can get one allocated, otherwise it is retried later.
        ///
        /// A previously posted line is removed again when the regularization is no longer approved in Zoho.
        /// </summary>
        private void PostRegularizations(string yearSettingsId)
        {
            DataTable pending;
            DateTime today = DateTime.Today;
            try
            {
                // Sends the approved-status text exactly as configured, together with the lookback
                // window through today and the per-run cap.
                pending = _procedure("Proc_TA_GetZohoRegManualEntryPending",
                    new object[] { today.AddDays(-_regLookbackDays), today, _regApprovedValues, _maxPerRun });
            }
            catch (Exception exception)
            {
                // Any failure of this query is reported as the status script not being applied;
                // the message appears once per process, and the whole pass, including the
                // cancellation step, is skipped.
                if (!_script24MissingLogged)
                {
                    _script24MissingLogged = true;
                    _log("ZohoRegManualEntry", "Zoho regularization is not posted to Manual Time Entry: run 24_ZohoRealtimeStatus.sql on this database. " + exception.Message);
                }
                return;
            }

            int posted = 0, noShift = 0, failed = 0;
            // Reset each run, so the summary counts only this run's allocations.
            _shiftsAllocated = 0;
            if (pending != null && pending.Rows.Count > 0)
            {
                int inReaderId;
                int outReaderId;
                try
                {
                    // Unlike the WFH pass, a resolution failure here is logged and ends the pass
                    // before the cancellation step runs.
                    inReaderId = ResolvePunchTypeId("In", "I", null);
                    outReaderId = ResolvePunchTypeId("Out", "O", "Out");
                }
                catch (Exception exception)
                {
                    _log("ZohoRegManualEntry", "Zoho regularization is not posted to Manual Time Entry: " + exception.Message);
                    return;
                }

                foreach (DataRow row in pending.Rows)
                {
                    string recordId = Convert.ToString(row["RecordId"], Invariant);
                    string employeeCode = Convert.ToString(row["EmployeeCodeId"], Invariant);
                    DateTime regDate = Convert.ToDateTime(row["RegDate"], Invariant).Date;
                    try
                    {
                        DateTime? checkIn = row.IsNull("CheckIn") ? (DateTime?)null : Convert.ToDateTime(row["CheckIn"], Invariant);
                        DateTime? checkOut = row.IsNull("CheckOut") ? (DateTime?)null : Convert.ToDateTime(row["CheckOut"], Invariant);
                        // A false result means no shift even after any allocation attempt; it is
                        // counted apart from failures.
                        if (PostRegularizationDay(recordId, employeeCode, regDate, checkIn, checkOut, yearSettingsId, inReaderId, outReaderId)) posted++;
                        else noShift++;
                    }
                    catch (Exception exception)
                    {
                        // A throw leaves the record as it was, so it is retried while it stays
                        // within the lookback window.
                        failed++;
                        _log("ZohoRegManualEntry", "Could not post Zoho regularization " + recordId + " (" + employeeCode + ", "
                            + regDate.ToString("yyyy-MM-dd", Invariant) + ") to Manual Time Entry; retried next cycle. " + exception.Message);
                    }
                }
            }

            int cancelled = 0;
            try
            {
                // Runs on every pass, even with nothing pending, and the procedure returns how
                // many lines it removed for records no longer in the approved list.
                string cancelledText = FirstCell(_procedure("Proc_TA_ZohoRegManualEntryCancel", new object[] { _regApprovedValues, _userId }), "Cancelled");
                // A non-numeric count throws into the catch below, and cancelled stays 0.
                if (cancelledText != null) cancelled = int.Parse(cancelledText, Invariant);
            }
            catch (Exception exception)
            {
                _log("ZohoRegManualEntry", "Cancelled Zoho regularizations were not removed from Manual Time Entry; retried next cycle. " + exception.Message);
            }

            // Runs with no activity log nothing.
            if (posted + noShift + failed + cancelled > 0)
            {
                _log("ZohoRegManualEntry", "Zoho regularization to Manual Time Entry: posted=" + posted + " (" + _status
                    + "), shift allocated=" + _shiftsAllocated + ", no shift="
                    + noShift + ", failed=" + failed + ", removed (cancelled / rejected in Zoho)=" + cancelled + ".");
            }
        }

        /// <summary>
        /// One regularization -> an In line for its check-in and an Out line for its check-out, with the
        /// configured status.
        /// Returns false when the day has no shift and no shift could be allocated (retried later).
        /// </summary>
        private bool PostRegularizationDay(string recordId, string employeeCode, DateTime regDate, DateTime? checkIn, DateTime? checkOut, string yearSettingsId, int inReaderId, int outReaderId)
        {
            // With shift skipping off, no shift lookup or allocation happens, and the lines are
            // posted regardless.
            if (_skipDaysWithoutShift)
            {
                string shiftId = FirstCell(_procedure("Proc_TA_SelectShiftId",
                    new object[] { employeeCode, regDate.Year.ToString(Invariant), regDate.Month.ToString(Invariant), regDate.Day.ToString(Invariant) }), null);
                int shiftValue;
                bool noShift = shiftId == null || !int.TryParse(shiftId, NumberStyles.Integer, Invariant, out shiftValue) || shiftValue == 0;
                // Allocation is tried only after the lookup finds no shift; the same null,
                // non-integer or zero test is then applied to the returned ShiftId.
                if (noShift && _regAllocateShift)
                {
                    DataTable allocated = _procedure("Proc_TA_ZohoAllocateShiftForDay", new object[] { employeeCode, regDate.Date, _userId });
                    shiftId = FirstCell(allocated, "ShiftId");
                    noShift = shiftId == null || !int.TryParse(shiftId, NumberStyles.Integer, Invariant, out shiftValue) || shiftValue == 0;
                    // Counted only when the procedure reports Allocated, so a shift it found
                    // already in place is not counted.
                    if (!noShift && string.Equals(FirstCell(allocated, "Action"), "Allocated", StringComparison.OrdinalIgnoreCase)) _shiftsAllocated++;
                }
                if (noShift)
                {
                    // Unlike the WFH paths, the no-shift outcome is recorded together with its
                    // reason and the claimed times.
                    _procedure("Proc_TA_MarkZohoRegManualEntry", new object[] { recordId, regDate, employeeCode,
                        "NoShift", checkIn, checkOut, null,
                        "No shift allocated on " + regDate.ToString("yyyy-MM-dd", Invariant) + "; tried again later." });
                    return false;
                }
            }

            string reason = "Regularization - Zoho " + recordId;
            DateTime createdDate = DateTime.Now;
            if (checkIn.HasValue)
            {
                // The date text comes from the punch time itself while regDate is the claim day,
                // so for a check-out after midnight the two differ.
                _procedure("Proc_TA_InsertManualTimeEntry", new object[] { employeeCode, regDate, checkIn.Value.ToString("MM/dd/yyyy", Invariant), checkIn.Value.ToString("HH:mm", Invariant),
                    _inPunchType, "", "", "", inReaderId, 0, reason,
                    0, _status, createdDate, _userId, yearSettingsId, 0, 0 });
            }
            // A claim with neither time inserts no line, but it is still marked Posted below.
            if (checkOut.HasValue)
            {
                _procedure("Proc_TA_InsertManualTimeEntry", new object[] { employeeCode, regDate, "", "",
                    "", checkOut.Value.ToString("MM/dd/yyyy", Invariant), checkOut.Value.ToString("HH:mm", Invariant), _outPunchType,
                    0, outReaderId, reason,
                    0, _status, createdDate, _userId, yearSettingsId, 0, 0 });
            }

            // Stores the times and the status used; the final note argument is null on success.
            _procedure("Proc_TA_MarkZohoRegManualEntry", new object[] { recordId, regDate, employeeCode,
                "Posted", checkIn, checkOut, _status, null });
            return true;
        }

        /// <summary>
        /// Approves the connector's Manual Time Entries (WFH / regularization) that are still Pending but come
        /// from approved Zoho requests.
        /// </summary>
        private void ApproveZohoEntries()
        {
            try
            {
                // The procedure returns the number of lines it approved; a missing, non-numeric or
                // zero count logs nothing.
                string approvedText = FirstCell(_procedure("Proc_TA_ZohoApproveManualEntries", new object[] { _userId }), "Approved");
                int approved;
                if (approvedText != null && int.TryParse(approvedText, NumberStyles.Integer, Invariant, out approved) && approved > 0)
                {
                    // Example: 1 gives "1 Zoho Manual Time Entry", and 3 gives "3 Zoho Manual Time
                    // Entries".
                    _log("ZohoWfhManualEntry", approved + " Zoho Manual Time Entr" + (approved == 1 ? "y" : "ies")
                        + " (WFH / regularization) still Pending approved: they come from approved Zoho requests (status As in Zoho).");
                }
            }
            catch (Exception exception)
            {
                // This flag is shared with the regularization query, so only the first of those
                // two failures is ever reported.
                if (!_script24MissingLogged)
                {
                    _script24MissingLogged = true;
                    _log("ZohoWfhManualEntry", "Pending Zoho Manual Time Entries are not approved: run 24_ZohoRealtimeStatus.sql on this database. " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Used only by the fixed-time path; the log path calls its own mark procedure with times
        /// and modes.
        /// </summary>
        private void Mark(string zohoRecordId, DateTime entryDate, string employeeCode, string outcome)
        {
            _procedure("Proc_TA_MarkZohoWfhManualEntry", new object[] { zohoRecordId, entryDate, employeeCode, outcome });
        }

        /// <summary>
        /// Finds the configured entrance's terminal for the direction and returns the id of its punch type: the
        /// first one, or, when a value is required, the one whose value matches it.
        /// </summary>
        private int ResolvePunchTypeId(string entranceDirection, string punchTypeFlag, string requiredPunchTypeValue)
        {
            // The direction is "In" or "Out"; if the entrance has several terminals for it, only
            // the first row's reader is used.
            string readerId = FirstCell(_procedure("Proc_TA_SelectEntranceINOUTDetails", new object[] { _entranceId, entranceDirection }), "Reader_Id");
            if (readerId == null)
            {
                throw new ConfigurationErrorsException("No '" + entranceDirection + "' terminal found for entrance " + _entranceId
                    + " (Zoho_WFHManualEntranceId).");
            }

            // The flag ("I" or "O") narrows the terminal's punch types to that direction.
            DataTable punchTypes = _procedure("Proc_TA_GetPunchTypesByTerminalId", new object[] { int.Parse(readerId, Invariant), punchTypeFlag });
            if (punchTypes == null || punchTypes.Rows.Count == 0)
            {
                throw new ConfigurationErrorsException("No punch types are mapped to terminal " + readerId + " for '" + entranceDirection + "'.");
            }

            // With no required value the first row wins, so the procedure's row order decides
            // which type In lines get.
            if (requiredPunchTypeValue == null) return Convert.ToInt32(punchTypes.Rows[0]["PunchType_Id"], Invariant);

            // The match ignores case, so "OUT" matches "Out".
            foreach (DataRow row in punchTypes.Rows)
            {
                if (string.Equals(Convert.ToString(row["PunchType_Value"], Invariant), requiredPunchTypeValue, StringComparison.OrdinalIgnoreCase))
                    return Convert.ToInt32(row["PunchType_Id"], Invariant);
            }

            throw new ConfigurationErrorsException("Terminal " + readerId + " has no '" + requiredPunchTypeValue + "' punch type.");
        }

        /// <summary>
        /// Returns the first row's value as invariant text. A null or absent column name falls back
        /// to the first column, and an empty table, null or DBNull gives null.
        /// </summary>
        private static string FirstCell(DataTable table, string column)
        {
            if (table == null || table.Rows.Count == 0) return null;
            object value = column != null && table.Columns.Contains(column) ? table.Rows[0][column] : table.Rows[0][0];
            return value == null || value == DBNull.Value ? null : Convert.ToString(value, Invariant);
        }

        /// <summary>
        /// Accepts any text DateTime.TryParse reads under the invariant culture and keeps only its
        /// time of day.
        /// </summary>
        private static string ParseTime(string text, string key)
        {
            DateTime parsed;
            if (!DateTime.TryParse(text, Invariant, DateTimeStyles.None, out parsed))
                throw new ConfigurationErrorsException(key + " is not a valid time: " + text);

            // Example: "18:00" becomes "06:00:00 PM".
            return parsed.ToString("hh:mm:ss tt", Invariant);
        }

        /// <summary>
        /// Null, empty or whitespace values fall back to the default; other values are trimmed, so
        /// " false " still switches a toggle off.
        /// </summary>
        private static string Setting(string key, string fallback)
        {
            string value = ZohoConfigStore.Get(key);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Used for every parse and format, so "/" and ":" in the patterns stay literal and numbers
        /// read the same under any machine culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    }
}
