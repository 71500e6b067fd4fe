using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvelioCollectRawConsole
{
    /// <summary>
    /// Posts the leave staged from Zoho (dbo.TA_Tbl_ZohoLeaveRequest) to Renvelio's Leave Application,
    /// like a normal leave request. The work itself runs in database procedures.
    ///
    /// - Approved leave is posted Approved; pending leave is posted Pending when posting pending leave is on.
    /// - Zoho 'Absent' rows, hourly leave (Unit=Hours) and statuses that are neither approved nor pending
    ///   are parked, never posted.
    /// - Days already in Renvelio are never doubled: the employee's own copy is linked, and an overlapping
    ///   active Renvelio leave holds the Zoho leave back; it is checked again each cycle.
    /// - Each cycle also applies the current Zoho status of leave already posted and reconciles leave
    ///   changed or no longer returned by Zoho.
    /// </summary>
    public sealed class ZohoLeavePoster
    {
        private readonly Action<string, string> _log;
        private readonly Func<string, object[], DataTable> _procedure;
        private readonly bool _enabled;
        private readonly HashSet<string> _approvedValues;
        private readonly HashSet<string> _pendingValues;
        private readonly string _postStatus;
        private readonly bool _followZoho;
        private readonly int _userId;
        private readonly int _maxPerRun;
        private readonly bool _autoCreateTypes;
        private readonly bool _matchIgnoreRegion;
        private readonly string _templateType;
        private readonly decimal _newTypeDefaultDays;
        private static bool _ensureMissingLogged;
        private readonly string _policyName;
        private readonly bool _policyAllocate;
        private readonly bool _postPending;
        private readonly bool _balanceSync;
        private static bool _script25MissingLogged;
        private static bool _policyMissingLogged;
        private static bool _statusMissingLogged;
        private int _newConflicts;
        private static bool _safetyReady;
        private static bool _notReturnedMissingLogged;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static int _lastWithoutLevel = -1;

        public ZohoLeavePoster(Action<string, string> log, Func<string, object[], DataTable> procedure)
        {
            if (log == null) throw new ArgumentNullException("log");
            if (procedure == null) throw new ArgumentNullException("procedure");
            _log = log;
            _procedure = procedure;
            _enabled = IsEnabled();
            _approvedValues = SplitSetting("Zoho_LeavePostApprovedValues", "Approved");
            _pendingValues = SplitSetting("Zoho_LeavePostPendingValues", "Pending,Submitted,Awaiting Approval");
            _postStatus = Setting("Zoho_LeavePostStatus", "AsZoho");
            _followZoho = string.Equals(_postStatus, "AsZoho", StringComparison.OrdinalIgnoreCase);
            // In AsZoho mode the post status becomes Approved. Approved rows then post as Approved
            // and pending rows as Pending. Later code relies on this value being "Approved" to
            // sanction applications automatically.
            if (_followZoho) _postStatus = "Approved"; // only used if the Zoho status cannot be read
            // A non-numeric setting makes int.Parse throw, so the poster cannot be constructed.
            _userId = int.Parse(Setting("Zoho_LeavePostUserId", "1"), Invariant);
            _maxPerRun = int.Parse(Setting("Zoho_LeavePostMaxPerRun", "100"), Invariant);
            _autoCreateTypes = string.Equals(Setting("Zoho_LeaveAutoCreateTypes", "true"), "true", StringComparison.OrdinalIgnoreCase);
            _matchIgnoreRegion = string.Equals(Setting("Zoho_LeaveMatchIgnoreRegion", "true"), "true", StringComparison.OrdinalIgnoreCase);
            string configuredTemplate = ZohoConfigStore.Get("Zoho_LeavePolicyTemplateType");
            // The template stays empty, never null, when unset. Later code checks its length and
            // passes it to the procedures.
            _templateType = string.IsNullOrWhiteSpace(configuredTemplate) ? "" : configuredTemplate.Trim();
            _newTypeDefaultDays = decimal.Parse(Setting("Zoho_LeaveNewTypeDefaultDays", "100"), NumberStyles.Number, Invariant);
            // These three switches are on unless the setting is exactly "false". The earlier
            // switches are off unless the setting is exactly "true", so a misspelt value behaves
            // differently for each group.
            _balanceSync = !string.Equals(Setting("Zoho_LeaveBalanceSync", "true"), "false", StringComparison.OrdinalIgnoreCase);
            _policyName = Setting("Zoho_LeavePolicyName", "ZOHO");
            // The policy name is cut to 50 characters before it is passed to the procedures.
            if (_policyName.Length > 50) _policyName = _policyName.Substring(0, 50);
            _policyAllocate = !string.Equals(Setting("Zoho_LeavePolicyAllocate", "true"), "false", StringComparison.OrdinalIgnoreCase);
            _postPending = !string.Equals(Setting("Zoho_LeavePostPendingLeave", "true"), "false", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEnabled()
        {
            return string.Equals(Setting("Zoho_LeavePostEnabled", "false"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public void Post()
        {
            if (ZohoConfigStore.IsModuleEnabled("LEAVE"))
            {
                EnsureLeaveTypes();           // Zoho leave types become Renvelio leave types
                EnsureLeavePolicy();          // Proc_TA_ZohoEnsureLeavePolicy: the leave policy with the leave types and its allocation
                ApplyLeaveDays();             // Script 25 helpers: default days, then Zoho balances
                MarkNotReturned();            // staged Zoho leave the API no longer returns is marked 'Not in Zoho'
            }
            // The type, policy and balance steps depend only on the LEAVE module. Posting itself
            // also needs Zoho_LeavePostEnabled.
            if (!_enabled) return;            // the leave policy apply ran above regardless
            PostCore();
            // This runs after posting, so leave created in this cycle also gets its Zoho apply
            // date.
            Script25("Proc_TA_ZohoSyncLeaveAppliedDate", new object[] { }, "Updated",
                delegate(int n) { return "Leave Application date set to the Zoho apply date for " + n + " leave(s)."; });
        }

        /// <summary>
        /// Script 25 helpers: leave balances of the leave policy with 0 days get the default days, and,
        /// when balance sync is on, leave balances are updated from the Zoho leave balance.
        /// </summary>
        private void ApplyLeaveDays()
        {
            Script25("Proc_TA_ZohoApplyLeaveDefaultDays", new object[] { _policyName, _newTypeDefaultDays, _userId }, "Balances",
                delegate(int n) { return "Leave policy '" + _policyName + "': " + n + " leave balance(s) with 0 days set to " + _newTypeDefaultDays.ToString(Invariant) + " day(s)."; });
            if (_balanceSync)
            {
                Script25("Proc_TA_ZohoApplyLeaveBalances", new object[] { _userId, 48 }, "Updated",
                    delegate(int n) { return n + " leave balance(s) updated from the Zoho leave balance."; });
            }
        }

        private void Script25(string procedureName, object[] args, string countColumn, Func<int, string> message)
        {
            try
            {
                DataTable table = _procedure(procedureName, args);
                int count;
                // A missing count column, a non-numeric value or a count of 0 is silently ignored,
                // so only real changes are logged.
                if (table != null && table.Rows.Count > 0 && table.Columns.Contains(countColumn)
                    && int.TryParse(Convert.ToString(table.Rows[0][countColumn], Invariant), out count) && count > 0)
                {
                    _log("ZohoLeaveBalance", message(count));
                }
            }
            catch (Exception ex)
            {
                // The flag is static and shared by all three Script 25 procedures. After the first
                // failure, failures of the other procedures are not logged for the rest of the
                // process.
                if (!_script25MissingLogged)
                {
                    _script25MissingLogged = true;
                    _log("ZohoLeaveBalance", procedureName + " failed (run 25_ZohoShiftAndLeaveBalance.sql on this database): " + ex.Message);
                }
            }
        }

        private void PostCore()
        {
            // Once the check passes it is remembered for the process lifetime, because the field
            // is static. Until it passes, status changes, reconciliation and posting are all
            // skipped.
            if (!_safetyReady && !CheckSafetyProcedures()) return; // no parked rows exist before script 21, so nothing would be missed
            ApplyZohoStatusChanges();
            ReconcileChanged();
            try
            {
                // An empty filter asks for every pending row. When pending posting is off, the
                // pending status values are passed so the procedure can leave those rows out.
                DataTable pending = _procedure("Proc_TA_GetZohoLeavePending", new object[] { _maxPerRun, _postPending ? "" : string.Join(",", _pendingValues) });
                if (pending == null || pending.Rows.Count == 0) return;
                int posted = 0, skipped = 0, waiting = 0, blocked = 0, failed = 0, conflicts = 0, alreadyDone = 0;
                _newConflicts = 0;
                SortedSet<string> unmappedTypes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in pending.Rows)
                {
                    long requestId = Convert.ToInt64(row["ZohoLeaveRequestId"], Invariant);
                    string zohoRecordId = Convert.ToString(row["ZohoRecordId"], Invariant);
                    try
                    {
                        string zohoStatus = (Convert.ToString(row["ZohoStatus"], Invariant) ?? "").Trim();
                        // The Absent check comes before the status checks because Absent rows have
                        // an empty status, which would otherwise be parked as an unposted status.
                        if (IsZohoAbsent(row, zohoStatus))
                        {
                            Mark(requestId, "X", null, "Zoho 'Absent' is marked by Zoho attendance, not applied as leave (no approval status). Not posted: Renvelio marks the absence from its own attendance.");
                            skipped++;
                            continue;
                        }
                        bool isPending = _pendingValues.Contains(zohoStatus);
                        if (isPending && !_postPending)
                        {
                            waiting++; // rows normally never arrive in this state (the GET filters them); kept as a safety net
                            continue;
                        }
                        // statuses that are neither pending nor approved are parked, never posted
                        if (!isPending && !_approvedValues.Contains(zohoStatus))
                        {
                            Mark(requestId, "X", null, "Zoho status '" + zohoStatus + "' is not posted.");
                            skipped++;
                            continue;
                        }
                        // A missing employee is not marked. The row stays staged and is tried
                        // again next cycle.
                        if (row.IsNull("EmployeeAutoId")) { blocked++; _log("ZohoLeavePost", "Zoho leave " + zohoRecordId + ": Renvelio employee " + row["EmployeeCodeId"] + " not found; will retry."); continue; }
                        // Hourly leave is parked as X, so it does not come back each cycle.
                        if (string.Equals(Column(row, "LeaveUnit"), "Hours", StringComparison.OrdinalIgnoreCase))
                        {
                            Mark(requestId, "X", null, "Hourly leave (Unit = Hours) is not posted to Leave Application; apply it as a permission if needed.");
                            skipped++;
                            continue;
                        }
                        if (row.IsNull("LeaveTypeId"))
                        {
                            // Zoho has a leave type Renvelio does not have mapped yet. The request stays
                            // staged and is posted once the type is mapped.
                            blocked++;
                            unmappedTypes.Add(Convert.ToString(row["LeaveType"], Invariant));
                            continue;
                        }
                        // Outside AsZoho mode, approved rows post with the configured status.
                        // Pending rows always post as Pending.
                        string result = PostOne(requestId, zohoRecordId, row, isPending ? "Pending" : _postStatus);
                        if (result == "Posted") posted++;
                        else if (result == "Already") alreadyDone++;
                        else if (result == "Conflict") conflicts++;
                        else skipped++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        _log("ZohoLeavePost", "Could not post Zoho leave " + zohoRecordId + "; it will be retried next cycle. " + ex.Message);
                    }
                }
                if (unmappedTypes.Count > 0)
                {
                    _log("ZohoLeavePost", "Zoho leave types not mapped in TA_Tbl_ZohoLeaveTypeMap (their requests are waiting): " + string.Join(", ", unmappedTypes.ToArray()));
                }
                // The summary is skipped when a run only repeated known conflicts or only had
                // waiting rows.
                if (posted + alreadyDone + skipped + blocked + failed + _newConflicts > 0)
                {
                    _log("ZohoLeavePost", "Leave posting run: posted=" + posted + ", already in Renvelio=" + alreadyDone + ", skipped=" + skipped + ", held back by an overlapping Renvelio leave=" + conflicts
                        + (_postPending ? "" : ", waiting for Zoho approval=" + waiting) + ", blocked (employee/leave type)=" + blocked + ", failed=" + failed + ".");
                }
            }
            catch (Exception ex)
            {
                _log("ZohoLeavePost", "Leave posting failed: " + ex);
            }
        }

        private string PostOne(long requestId, string zohoRecordId, DataRow row, string postStatus)
        {
            int employeeAutoId = Convert.ToInt32(row["EmployeeAutoId"], Invariant);
            int leaveTypeId = Convert.ToInt32(row["LeaveTypeId"], Invariant);
            string tcType = Convert.ToString(row["RenvelioType"], Invariant);
            DateTime fromDate = Convert.ToDateTime(row["FromDate"], Invariant).Date;
            DateTime toDate = Convert.ToDateTime(row["ToDate"], Invariant).Date;
            decimal days = row.IsNull("DaysTaken") ? (decimal)((toDate - fromDate).Days + 1) : Convert.ToDecimal(row["DaysTaken"], Invariant);
            // A zero or negative DaysTaken is replaced by the calendar span, so a Zoho row of 0
            // days still posts as whole days: 3 to 5 March gives 2 + 1 = 3.
            if (days <= 0) days = (decimal)((toDate - fromDate).Days + 1);
            string sessionFrom = Column(row, "SessionFrom") ?? "First half";
            // A half day on a single date defaults to First half to First half. Otherwise the
            // range ends on Second half: a 0.5-day row on 4 March gets First half both ends, and a
            // 2-day row gets First half to Second half.
            string sessionTo = Column(row, "SessionTo") ?? (days < 1 && fromDate == toDate ? "First half" : "Second half");

            // never post twice: by Zoho record, or by an overlapping application already in Renvelio
            // (an employee can apply the same leave themselves - that application wins, it is linked and never doubled)
            DataTable existing = _procedure("Proc_TA_ZohoLeaveFindExisting", new object[] { zohoRecordId, employeeAutoId, fromDate, toDate, sessionFrom, sessionTo });
            if (existing != null && existing.Rows.Count > 0)
            {
                DataRow found = existing.Rows[0];
                // The employee's own application is checked first. When both an own copy and a
                // conflict come back, the row is linked rather than held back.
                if (!found.IsNull("OwnApplicationId"))
                {
                    long ownId = Convert.ToInt64(found["OwnApplicationId"], Invariant);
                    Mark(requestId, "Y", ownId, "Already in Renvelio as leave application " + ownId + " (" + found["OwnStatus"] + ").");
                    return "Already";
                }
                if (!found.IsNull("ConflictApplicationId"))
                {
                    // Renvelio already has another leave application on these days. The Zoho leave is NOT posted -
                    // no double days - and it is checked again every cycle until the other leave is cancelled or changed.
                    string note = Note("Conflict: Renvelio already has leave application " + found["ConflictApplicationId"] + " (" + found["ConflictText"]
                        + ") on these days. Not posted; checked again each cycle until that leave is cancelled or changed.");
                    // The row is marked again, and the conflict counted and logged, only when its
                    // status or note differs. A leave held back by the same application every
                    // cycle stays quiet after the first report.
                    if (Column(row, "PostStatus") != "X" || Column(row, "PostNote") != note)
                    {
                        Mark(requestId, "X", null, note);
                        // This counts only new or changed conflicts, so a run where nothing
                        // changed does not trigger the summary log. The local conflicts counter
                        // counts every held-back row.
                        _newConflicts++;
                        _log("ZohoLeavePost", "Zoho leave " + zohoRecordId + " (" + row["EmployeeCodeId"] + ", " + fromDate.ToString("dd-MM-yyyy", Invariant) + " to " + toDate.ToString("dd-MM-yyyy", Invariant) + ") not posted. " + note);
                    }
                    return "Conflict";
                }
            }

            // one year setting must cover the whole date range
            string yearSettingId = FirstCell(_procedure("Proc_TA_GetYearSettingId", new object[] { fromDate, toDate }));
            // The procedure returns this exact text instead of an id when no single year setting
            // covers the range. The comparison must match it character for character.
            if (yearSettingId == null || yearSettingId == "Apply Induvial records")
            {
                Mark(requestId, "X", null, "Dates span more than one year setting (or none is defined); apply this leave manually.");
                _log("ZohoLeavePost", "Zoho leave " + zohoRecordId + " not posted: dates span more than one year setting. Apply it manually.");
                return "Skipped";
            }

            string reason = ("Zoho " + zohoRecordId + (row.IsNull("Reason") ? "" : ": " + row["Reason"]))
                .Replace("'", "’");
            if (reason.Length > 250) reason = reason.Substring(0, 250);
            DataTable created = _procedure("Proc_TA_InsertLeaveApplication", new object[]
            {
                employeeAutoId, DateTime.Now, leaveTypeId, tcType, fromDate, toDate,
                sessionFrom, sessionTo, days, reason, 0, _userId.ToString(Invariant), yearSettingId, postStatus, 0, "", 1
            });
            // The leave application row counts as created only when an id comes back. Throwing
            // here sends the row to the caller's catch, where it is counted as failed and retried
            // next cycle, without marking it.
            if (created == null || created.Rows.Count == 0 || !created.Columns.Contains("LeaveApplicationId") || created.Rows[0]["LeaveApplicationId"] == DBNull.Value)
            {
                throw new InvalidOperationException("Proc_TA_InsertLeaveApplication did not return a LeaveApplicationId.");
            }
            long applicationId = Convert.ToInt64(created.Rows[0]["LeaveApplicationId"], Invariant);
            // The request is marked Y with the application id before the balance follow-up runs.
            // If the follow-up then fails, the row is already posted and is not picked up again.
            Mark(requestId, "Y", applicationId, "Posted as " + postStatus + " (Zoho: " + Column(row, "ZohoStatus") + ").");

            // Balance and processed-data updates run only for Approved posts. Pending posts get
            // them later through Approve when Zoho approves them.
            if (string.Equals(postStatus, "Approved", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Only Renvelio type "Leave" draws from the year-closure balance. Other types
                    // only reset the processed-data flag.
                    if (string.Equals(tcType, "Leave", StringComparison.OrdinalIgnoreCase))
                    {
                        // The year setting id is known to be numeric here, because the sentinel
                        // text was rejected above.
                        _procedure("Proc_TA_UpdateYearClosureByLeaveSanction", new object[] { (double)days, leaveTypeId, employeeAutoId, "A", _userId, Convert.ToInt32(yearSettingId, Invariant) });
                    }
                    _procedure("Proc_TA_UpdateProcessedDataFlag", new object[] { employeeAutoId, fromDate, toDate, 0 });
                }
                catch (Exception ex)
                {
                    // The application is posted (that part commits). Only the balance / processed-data follow-up failed;
                    // it is reported separately so the row shows what happened.
                    Mark(requestId, "Y", applicationId, Note("Posted as Approved, but the leave balance / attendance update failed: " + ex.Message));
                    // A failed follow-up is not rethrown, so the row counts as posted, not failed.
                    _log("ZohoLeavePost", "Zoho leave " + zohoRecordId + " posted as application " + applicationId + ", but the leave balance / processed-data update failed; check the balance in Renvelio. " + ex.Message);
                }
            }
            return "Posted";
        }

        /// <summary>
        /// Every cycle, brings already-posted leave in line with Zoho's current status (Proc_TA_GetZohoLeaveStatusChanged):
        /// still pending -> Y with its note kept, any other non-approved status -> R, approved while the Renvelio
        /// application is no longer active -> N (posted again), approved while the application is Pending or Forwarded
        /// -> the application is sanctioned as Approved.
        /// </summary>
        private void ApplyZohoStatusChanges()
        {
            DataTable changed;
            try
            {
                // 3 args when following Zoho (approved values passed along), 1 arg otherwise
                changed = _followZoho
                    ? _procedure("Proc_TA_GetZohoLeaveStatusChanged", new object[] { _maxPerRun, true, string.Join(",", _approvedValues) })
                    : _procedure("Proc_TA_GetZohoLeaveStatusChanged", new object[] { _maxPerRun });
            }
            catch (Exception ex)
            {
                if (!_statusMissingLogged)
                {
                    _statusMissingLogged = true;
                    _log("ZohoLeavePost", "Zoho status changes of posted leave are not applied: run 23_ZohoLeavePolicyAllocation.sql. " + ex.Message);
                }
                return;
            }
            if (changed == null) return;
            foreach (DataRow row in changed.Rows)
            {
                long requestId = Convert.ToInt64(row["ZohoLeaveRequestId"], Invariant);
                string zohoRecordId = Convert.ToString(row["ZohoRecordId"], Invariant);
                string zohoStatus = Column(row, "ZohoStatus") ?? "";
                string appStatus = Column(row, "ApplicationStatus");
                long? applicationId = row.IsNull("PostedLeaveApplicationId") ? (long?)null : Convert.ToInt64(row["PostedLeaveApplicationId"], Invariant);
                try
                {
                    // still awaiting approval in Zoho: the row keeps its note
                    if (_pendingValues.Contains(zohoStatus)) { Mark(requestId, "Y", null, Column(row, "PostNote")); continue; }

                    // Any status that is neither pending nor approved, for example rejected or
                    // cancelled in Zoho, moves the row to R.
                    if (!_approvedValues.Contains(zohoStatus))
                    {
                        Mark(requestId, "R", null, Note("Zoho status changed to '" + zohoStatus + "'."));
                        continue;
                    }

                    // approved in Zoho, but the Renvelio application is gone, deleted, cancelled or rejected: post it again
                    if (!applicationId.HasValue || appStatus == null || Convert.ToInt32(row["ApplicationDeleted"], Invariant) != 0
                        || string.Equals(appStatus, "Cancelled", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(appStatus, "Rejected", StringComparison.OrdinalIgnoreCase))
                    {
                        Mark(requestId, "N", null, Note("Approved in Zoho; Renvelio application " + applicationId + " is no longer active, so the leave is posted again."));
                        continue;
                    }

                    // approved in Zoho while the posted application is still Pending or Forwarded: approve it through
                    // the Renvelio sanction, which also updates the leave balance and the attendance
                    bool mustApprove = string.Equals(appStatus, "Pending", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(appStatus, "Forwarded", StringComparison.OrdinalIgnoreCase);
                    // Approval runs only when the post status is Approved. With a fixed post
                    // status such as Pending, the application is left for the Renvelio sanction
                    // and only the note records this.
                    if (mustApprove && string.Equals(_postStatus, "Approved", StringComparison.OrdinalIgnoreCase))
                    {
                        Approve(row, applicationId.Value);
                        Mark(requestId, "Y", null, "Approved in Zoho; Renvelio application " + applicationId + " approved.");
                        _log("ZohoLeavePost", "Zoho leave " + zohoRecordId + " (" + row["EmployeeCodeId"] + ") approved in Zoho; Renvelio application " + applicationId + " approved.");
                    }
                    else
                    {
                        Mark(requestId, "Y", null, "Approved in Zoho; Renvelio application " + applicationId + " is " + appStatus
                            + (mustApprove ? " and goes through the Renvelio leave sanction." : "."));
                    }
                }
                catch (Exception ex)
                {
                    _log("ZohoLeavePost", "Could not apply the Zoho status of leave " + zohoRecordId + "; retried next cycle. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sanctions a posted Pending application as Approved: the application's sanction fields,
        /// the leave balance and the processed attendance flag.
        /// </summary>
        private void Approve(DataRow row, long applicationId)
        {
            // The balance is updated before the sanction is written. If the balance update throws,
            // the caller logs the error, the row is not marked and the application keeps its status, so
            // it comes back next cycle and is approved then.
            int employeeAutoId = Convert.ToInt32(row["EmployeeAutoId"], Invariant);
            // A row without YearSettings_Id skips the balance update but still resets the
            // processed-data flag.
            if (string.Equals(Column(row, "RenvelioType"), "Leave", StringComparison.OrdinalIgnoreCase) && !row.IsNull("YearSettings_Id"))
            {
                _procedure("Proc_TA_UpdateYearClosureByLeaveSanction", new object[]
                {
                    Convert.ToDouble(row["NumberOfDays"], Invariant), Convert.ToInt32(row["LeaveTypeId"], Invariant), employeeAutoId, "A", _userId, Convert.ToInt32(row["YearSettings_Id"], Invariant)
                });
            }
            _procedure("Proc_TA_UpdateLeaveApplicationSanction", new object[] { applicationId, "Approved", _userId, "Approved in Zoho", _userId });
            _procedure("Proc_TA_UpdateProcessedDataFlag", new object[] { employeeAutoId, Convert.ToDateTime(row["Leave_FromDate"], Invariant).Date, Convert.ToDateTime(row["Leave_ToDate"], Invariant).Date, 0 });
        }

        /// <summary>
        /// Creates/maintains the leave policy (Script 23 Proc_TA_ZohoEnsureLeavePolicy) with the leave types,
        /// its allocation to employees and their leave balances, and reports employees without a level.
        /// </summary>
        private void EnsureLeavePolicy()
        {
            DataTable table;
            try
            {
                table = _procedure("Proc_TA_ZohoEnsureLeavePolicy", new object[] { _policyName, _policyAllocate, _templateType, _newTypeDefaultDays, _userId });
            }
            catch (Exception ex)
            {
                if (!_policyMissingLogged) { _policyMissingLogged = true; _log("ZohoLeaveType", "The " + _policyName + " leave policy is not maintained: run 23_ZohoLeavePolicyAllocation.sql. " + ex.Message); }
                return;
            }
            // An empty result means there is nothing to report. It is not treated as a failure.
            if (table == null || table.Rows.Count == 0) return;
            DataRow row = table.Rows[0];
            int added = Convert.ToInt32(row["TypesAdded"], Invariant);
            int granted = Convert.ToInt32(row["EmployeesAllocated"], Invariant);
            int employeeTypes = Convert.ToInt32(row["EmployeeTypesAdded"], Invariant);
            int balances = Convert.ToInt32(row["BalancesAdded"], Invariant);
            bool created = Convert.ToBoolean(row["PolicyCreated"], Invariant);
            if (created || added + granted + employeeTypes + balances > 0)
            {
                _log("ZohoLeaveType", (created ? "Leave policy '" + row["PolicyName"] + "' created. " : "") + "Leave policy '" + row["PolicyName"] + "': " + added + " leave type(s) added to leave policies, allocated to " + granted + " employee(s), " + employeeTypes + " employee leave type(s) and " + balances + " leave balance(s) added." + (row.IsNull("Note") ? "" : " " + row["Note"]));
            }
            else if (!row.IsNull("Note") && !_policyMissingLogged)
            {
                _policyMissingLogged = true;
                _log("ZohoLeaveType", Convert.ToString(row["Note"], Invariant));
            }
            int withoutLevel = Convert.ToInt32(row["EmployeesWithoutLevel"], Invariant);
            // The count is logged only when it changes. The static last value starts at -1, so the
            // first non-zero count is always logged.
            if (withoutLevel > 0 && withoutLevel != _lastWithoutLevel)
            {
                _log("ZohoLeaveType", withoutLevel + " active employee(s) have no level (company / location) in Renvelio; their leave applications are not listed on Leave Application until a level is set in the employee master.");
            }
            _lastWithoutLevel = withoutLevel;
        }

        /// <summary>True once script 21's overlap check exists (until then nothing is posted,
        /// because without overlap detection duplicates could be created).</summary>
        private bool CheckSafetyProcedures()
        {
            try
            {
                // This is a probe call with a placeholder record and employee 0. Only the shape of
                // the result matters: the ConflictApplicationId column shows the overlap check
                // exists.
                DataTable table = _procedure("Proc_TA_ZohoLeaveFindExisting", new object[] { "-", 0, DateTime.Today, DateTime.Today, "First half", "Second half" });
                // If the call throws, _safetyReady keeps its previous value, which is false before
                // the first success, so the caller gets false.
                _safetyReady = table != null && table.Columns.Contains("ConflictApplicationId");
            }
            catch (Exception ex)
            {
                _log("ZohoLeavePost", "Zoho leave is not posted: run 21_ZohoLeavePostingSafety.sql on this database. " + ex.Message);
            }
            return _safetyReady;
        }

        /// <summary>
        /// Follows Zoho changes of leave already staged: each changed row is reconciled by
        /// Proc_TA_ZohoReconcileChangedLeave, and cancellations, releases and new review notes are logged.
        /// </summary>
        private void ReconcileChanged()
        {
            DataTable changed;
            try
            {
                changed = _procedure("Proc_TA_GetZohoLeaveChanged", new object[] { _maxPerRun });
            }
            catch (Exception ex)
            {
                _log("ZohoLeavePost", "Reconciling leave changed in Zoho failed: " + ex.Message);
                return;
            }
            if (changed == null) return;
            foreach (DataRow row in changed.Rows)
            {
                string zohoRecordId = Convert.ToString(row["ZohoRecordId"], Invariant);
                try
                {
                    DataTable action = _followZoho
                        ? _procedure("Proc_TA_ZohoReconcileChangedLeave", new object[] { Convert.ToInt64(row["ZohoLeaveRequestId"], Invariant), _userId, true })
                        : _procedure("Proc_TA_ZohoReconcileChangedLeave", new object[] { Convert.ToInt64(row["ZohoLeaveRequestId"], Invariant), _userId });
                    // The procedure has already acted by the time it returns. The returned row
                    // only decides what gets logged.
                    if (action == null || action.Rows.Count == 0) continue;
                    string kind = Convert.ToString(action.Rows[0]["Action"], Invariant);
                    string note = Convert.ToString(action.Rows[0]["Note"], Invariant);
                    // a review is logged only when its note is new
                    if (kind == "Cancelled" || kind == "Released" || (kind == "Review" && note != Column(row, "PostNote")))
                        _log("ZohoLeavePost", "Zoho leave " + zohoRecordId + " (" + row["EmployeeCodeId"] + ", " + row["LeaveType"] + "): " + note);
                }
                catch (Exception ex)
                {
                    _log("ZohoLeavePost", "Could not reconcile Zoho leave " + zohoRecordId + " changed in Zoho; retried next cycle. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Marks staged Zoho leave that the Leave API no longer returns (deleted in Zoho) as 'Not in Zoho'
        /// (Proc_TA_ZohoMarkLeaveNotReturned), using the snapshot of the last Leave API load.
        /// </summary>
        private void MarkNotReturned()
        {
            DateTime from;
            DateTime to;
            string[] configuredIds;
            // With no snapshot from a Leave API load this cycle, nothing is compared, so rows are
            // never marked missing just because no load ran.
            if (!ZohoLeaveApiSnapshot.TryTake(out from, out to, out configuredIds)) return; // poster running alone
            try
            {
                DataTable summary = _procedure("Proc_TA_ZohoMarkLeaveNotReturned", new object[] { from, to, string.Join(",", configuredIds) });
                if (summary == null || summary.Rows.Count == 0) return;
                string outcome = Convert.ToString(summary.Rows[0]["Action"], Invariant);
                int missing = Convert.ToInt32(summary.Rows[0]["Missing"], Invariant);
                // Skipped means the procedure refused to mark anything because too many rows were
                // missing. The count is logged for a person to check.
                if (outcome == "Skipped")
                {
                    _log("ZohoLeaveSync", missing + " staged Zoho leave record(s) between " + from.ToString("yyyy-MM-dd", Invariant) + " and "
                        + to.ToString("yyyy-MM-dd", Invariant) + " were not returned by the Leave API (" + summary.Rows[0]["Returned"]
                        + " returned). Too many to be cancellations, so nothing was changed; check the Leave API token's access.");
                }
                else if (missing > 0)
                {
                    _log("ZohoLeaveSync", missing + " Zoho leave record(s) no longer returned by the Leave API were marked 'Not in Zoho'.");
                }
            }
            catch (Exception ex)
            {
                if (!_notReturnedMissingLogged) { _notReturnedMissingLogged = true; _log("ZohoLeaveSync", "Leave deleted in Zoho is not detected: run 21_ZohoLeavePostingSafety.sql. " + ex.Message); }
            }
        }

        private static string Note(string text)
        {
            // Notes are cut to 400 characters. The conflict comparison uses the same cut text, so
            // a long note still matches its stored copy.
            return text.Length > 400 ? text.Substring(0, 400) : text;
        }

        /// <summary>
        /// Maps each unmapped Zoho leave type through Proc_TA_ZohoEnsureLeaveType: an existing Renvelio
        /// leave type is mapped, otherwise the type is created when auto-create is on.
        /// </summary>
        private void EnsureLeaveTypes()
        {
            DataTable unmapped;
            try
            {
                unmapped = _procedure("Proc_TA_GetZohoUnmappedLeaveTypes", new object[] { });
            }
            catch (Exception ex)
            {
                if (!_ensureMissingLogged)
                {
                    _ensureMissingLogged = true;
                    _log("ZohoLeaveType", "Zoho leave types are not mapped automatically: run DatabaseChanges/2026-11-05_ZohoLeaveApiIntegration.sql. " + ex.Message);
                }
                return;
            }
            if (unmapped == null) return;
            foreach (DataRow row in unmapped.Rows)
            {
                string zohoName = Convert.ToString(row["LeaveType"], Invariant).Trim();
                try
                {
                    // With region matching on, the base name is passed only when it differs from
                    // the Zoho name. Otherwise null is passed. For example, 'CL (Int.) - CL' gives
                    // 'CL'.
                    string editedName = _matchIgnoreRegion ? BaseName(zohoName) : null;
                    DataTable result = _procedure("Proc_TA_ZohoEnsureLeaveType", new object[]
                    {
                        zohoName, Column(row, "ZohoLeaveTypeId"), Column(row, "ZohoType"), editedName != zohoName ? editedName : null,
                        LeaveCode(zohoName), _autoCreateTypes, _templateType, _newTypeDefaultDays, _userId
                    });
                    // An empty result skips the type without logging. The type stays unmapped and
                    // is tried again next cycle.
                    if (result == null || result.Rows.Count == 0) continue;
                    DataRow found = result.Rows[0];
                    string action = Convert.ToString(found["Action"], Invariant);
                    if (action == "Created")
                    {
                        _log("ZohoLeaveType", "Zoho leave type '" + zohoName + "' created in Renvelio as " + found["LeaveTypeCode"] + " (id " + found["LeaveTypeId"] + ", " + found["RenvelioType"] + "); "
                            + "it is added to the " + _policyName + " leave policy and the employee leave policies with " + (_templateType.Length > 0 ? "the values of " + _templateType : _newTypeDefaultDays.ToString(Invariant) + " day(s)") + ".");
                    }
                    else if (action == "Mapped")
                    {
                        _log("ZohoLeaveType", "Zoho leave type '" + zohoName + "' mapped to the existing Renvelio leave type " + found["LeaveTypeCode"] + " (id " + found["LeaveTypeId"] + ").");
                    }
                    else
                    {
                        _log("ZohoLeaveType", "Zoho leave type '" + zohoName + "' has no Renvelio leave type and auto-create is off. Add it to TA_Tbl_ZohoLeaveTypeMap.");
                    }
                }
                catch (Exception ex)
                {
                    _log("ZohoLeaveType", "Could not map Zoho leave type '" + zohoName + "'; retried next cycle. " + ex.Message);
                }
            }
        }

        /// <summary>Zoho decorates a type ('CL (Int.) - CL', 'SL (Provincial)') - the Renvelio catalogue holds the plain one.</summary>
        public static string BaseName(string name)
        {
            string text = name ?? "";
            // Every bracketed part is replaced with a space, and the spaces are collapsed at the
            // end.
            text = Regex.Replace(text, @"\([^)]*\)", " ");           // (Int.) / (Provincial)
            // The dash suffix is removed only when it has 2 to 4 capital letters at the end, after
            // spaces and a dash. 'Leave - CL' becomes 'Leave', but 'Leave-CL' is left as it is.
            text = Regex.Replace(text, @"\s+-\s+[A-Z]{2,4}\s*$", ""); // trailing ' - CL'
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// A compact Renvelio code for a new leave type (at most 10 chars, uppercase): the initials,
        /// the digits of the name and a short region suffix ('LEAVE (INT)' -> 'LEA-INT').
        /// </summary>
        public static string LeaveCode(string name)
        {
            name = name ?? "";
            // The region is taken from the first ' - XX' or '(XX' with 2 to 4 capitals, followed
            // by a space or the end. 'LEAVE (INT)' gives INT, but '(Int.)' does not match, because
            // the letters are not all capitals.
            Match region = Regex.Match(name, @"(?:\s-\s|\()([A-Z]{2,4})\)?(?:\s|$)");
            string suffix = region.Success ? region.Groups[1].Value : null;
            string[] words = Regex.Replace(name, @"\([^)]*\)|\s-\s[A-Z]{2,4}\b", " ").Split(new[] { ' ', '-', '_', '/', '&', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);
            string code = "";
            // A single word gives its first three letters or digits: 'LEAVE' gives LEA. Several
            // words give their initials plus any all-digit words in full: 'Sick Leave 2' gives
            // SL2.
            if (words.Length == 1 && !words[0].All(Char.IsDigit))
            {
                code = new string(words[0].Where(Char.IsLetterOrDigit).Take(3).ToArray()).ToUpperInvariant();
            }
            else
            {
                foreach (string word in words)
                {
                    if (word.All(Char.IsDigit)) code += word;
                    else if (Char.IsLetterOrDigit(word[0])) code += Char.ToUpperInvariant(word[0]).ToString();
                }
            }
            // A name with no usable characters, such as an empty or null name, gets the code ZL.
            if (code.Length == 0) code = "ZL";
            // The suffix is added only if the result stays within 10 characters. 'LEA' plus 'INT'
            // gives LEA-INT, which is 7.
            if (suffix != null && code.Length + 1 + suffix.Length <= 10) code = code + "-" + suffix;
            // Digit words can make the code longer than 10 characters, so the result is cut to 10.
            return code.Length > 10 ? code.Substring(0, 10) : code;
        }

        /// <summary>
        /// True for Zoho 'ABSENT' type rows without a status: attendance marked by Zoho itself, not applied leave.
        /// </summary>
        private static bool IsZohoAbsent(DataRow row, string status)
        {
            // The status passed in is already trimmed, so a status of only spaces also counts as
            // empty here.
            return string.Equals(Column(row, "ZohoType"), "ABSENT", StringComparison.OrdinalIgnoreCase) && status.Length == 0;
        }

        private static string Column(DataRow row, string column)
        {
            // A missing column, a DBNull value or a value of only spaces all come back as null.
            // That is why callers can use ?? defaults and null checks.
            if (!row.Table.Columns.Contains(column) || row.IsNull(column)) return null;
            string value = Convert.ToString(row[column], Invariant).Trim();
            return value.Length == 0 ? null : value;
        }

        private void Mark(long requestId, string postStatus, long? leaveApplicationId, string note)
        {
            _procedure("Proc_TA_MarkZohoLeaveRequest", new object[] { requestId, postStatus, leaveApplicationId, note });
        }

        private static string FirstCell(DataTable table)
        {
            return table == null || table.Rows.Count == 0 || table.Rows[0][0] == DBNull.Value ? null : Convert.ToString(table.Rows[0][0], Invariant);
        }

        private static HashSet<string> SplitSetting(string key, string fallback)
        {
            // Values are trimmed, empty entries are dropped, and matching ignores case. "approved
            // , Pending" gives {approved, Pending}.
            return new HashSet<string>(Setting(key, fallback).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate(string v) { return v.Trim(); }), StringComparer.OrdinalIgnoreCase);
        }

        private static string Setting(string key, string fallback)
        {
            string value = ZohoConfigStore.Get(key);
            // A blank setting falls back to the default, so a setting cannot be set to an empty
            // value.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
}
