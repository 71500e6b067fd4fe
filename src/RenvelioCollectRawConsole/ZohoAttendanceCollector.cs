using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace RenvelioCollectRawConsole
{
    /// <summary>
    /// Zoho People attendance collector: reads punches, regularizations, WFH requests, leave records and the
    /// employee master from Zoho People and hands them to the Renvelio handlers supplied by the caller.
    /// </summary>
    public class ZohoAttendanceCollector
    {
        /// <summary>
        /// Default date pattern: the entries query format when Zoho_QueryDateFormat is unset, the
        /// fixed format of the regularization URLs, the default for the leave, WFH and employee
        /// date settings, and the shape of dates in most log lines.
        /// </summary>
        private const string ZohoDateFormat = "dd-MMM-yyyy";
        /// <summary>
        /// Requested from fetchLatestAttEntries through its dateTimeFormat parameter and also used
        /// to render history punches before auditing them; because it is one of the PunchFormats,
        /// SaveLatestAudit parses both kinds back the same way.
        /// </summary>
        private const string LatestDateTimeFormat = "dd-MM-yyyy HH:mm:ss";
        /// <summary>
        /// Exact patterns a live punch text must match: InsertPunch throws on anything else and
        /// SaveLatestAudit silently drops it. Month-name and numeric dates are accepted, each with
        /// and without seconds; seconds are lost when the punch is written to raw data.
        /// </summary>
        private static readonly string[] PunchFormats =
        {
            "dd-MMM-yyyy HH:mm",
            "dd-MMM-yyyy HH:mm:ss",
            "dd-MM-yyyy HH:mm:ss",
            "dd-MM-yyyy HH:mm"
        };

        /// <summary>
        /// All parsing and formatting goes through the invariant culture, so month abbreviations,
        /// AM/PM markers and digits do not depend on the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Process-wide memory of the last Leave API sync, shared by every collector instance;
        /// MinValue means none in this process, and LastLeaveApiSyncUtc prefers a newer persisted
        /// time over it.
        /// </summary>
        private static DateTime _lastLeaveApiSyncUtc = DateTime.MinValue;
        // Zoho's history fetch (getAttendanceEntries) serves a few different text formats.
        private static readonly string[] HistoryPunchFormats =
        {
            "dd-MMM-yyyy - hh:mm tt",
            "dd-MMM-yyyy - hh:mm:ss tt",
            "dd-MMM-yyyy - HH:mm",
            "dd-MMM-yyyy - HH:mm:ss",
            "dd-MMM-yyyy hh:mm tt",
            "dd-MMM-yyyy hh:mm:ss tt",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "dd-MMM-yyyy HH:mm:ss",
            "dd-MMM-yyyy HH:mm",
            "dd-MM-yyyy HH:mm:ss",
            "dd-MM-yyyy HH:mm",
            "dd-MM-yyyy - hh:mm tt"
        };
        /// <summary>
        /// Notice texts already logged. The set is static, so one process logs each skip, fallback
        /// or scope notice once however many collectors run, and access is locked because instances
        /// share it. Entries are never removed, so a notice appears again only after a restart.
        /// </summary>
        private static readonly HashSet<string> SkipNoticesWritten = new HashSet<string>();
        /// <summary>
        /// Module name mapped to the UTC time until which SendWithRetry refuses calls for that
        /// module; an entry is written for 60 minutes when Zoho answers HTTP 401 with a scope error
        /// and is simply ignored once its time has passed.
        /// </summary>
        private static readonly Dictionary<string, DateTime> ScopeBlocked = new Dictionary<string, DateTime>();

        /// <summary>
        /// Log sink taking an area tag and a message; every summary, skip and failure in this class
        /// goes through it.
        /// </summary>
        private readonly Action<string, string> _log;
        /// <summary>
        /// Raw punch writer; both call paths pass the employee code, the device id, the date as
        /// MM/dd/yyyy, the time as hh:mm tt, and the device id again as the last argument.
        /// </summary>
        private readonly Action<string, string, string, string, string> _insertRawData;
        /// <summary>
        /// Optional handlers: a null one switches that kind of record off, for example no audit
        /// rows without saveAudit and no regularization read at all without saveRegularization.
        /// </summary>
        private readonly Action<ZohoPunchAudit> _saveAudit;
        private readonly Action<ZohoRegularizationStatus> _saveRegularization;
        private readonly Action<ZohoWfhRequest> _saveWfhRequest;
        /// <summary>
        /// Maps a Zoho employee id and display name to an employee code; a blank answer means no
        /// unique match, and the punch is then skipped and counted. When this is null, the trimmed
        /// Zoho id itself serves as the code.
        /// </summary>
        private readonly Func<string, string, string> _resolveEmployeeCode;
        private readonly Action<ZohoEmployeeRecord> _syncEmployeeMaster;
        private readonly Action<ZohoLeaveRequest> _saveLeaveRequest;
        private readonly bool _leaveSyncEnabled;
        private readonly string _leaveFormName;
        private readonly string _leaveViewName;
        private readonly string _leaveEmployeeField;
        private readonly string _leaveTypeField;
        private readonly string _leaveFromField;
        private readonly string _leaveToField;
        private readonly string _leaveDaysField;
        private readonly string _leaveStatusField;
        private readonly string _leaveReasonField;
        private readonly string _leaveDateFormat;
        /// <summary>
        /// Days back the leave read starts when a full look-back is due; LookbackFrom shortens it
        /// to Zoho_RecentDays otherwise.
        /// </summary>
        private readonly int _leaveLookbackDays;
        /// <summary>
        /// Any Zoho_LeaveSource value other than "Form" (any case) selects the Leave API, so an
        /// unrecognised setting still reads through the API.
        /// </summary>
        private readonly bool _leaveApiSource;
        private readonly string _leaveApiUrl;
        private readonly string _leaveApiParams;
        private readonly string _leaveApiDateFormat;
        /// <summary>
        /// Days after today that the Leave API read still covers, so leave booked ahead is staged
        /// too; negative settings are clamped to 0.
        /// </summary>
        private readonly int _leaveLookaheadDays;
        /// <summary>
        /// Width of one Leave API date window, clamped to 1..365; CollectLeaveApiRecords walks the
        /// whole range in steps of this size.
        /// </summary>
        private readonly int _leaveApiWindowDays;
        /// <summary>
        /// Records requested per Leave API page; 0 sends no startIndex/limit parameters and reads
        /// each window in one call.
        /// </summary>
        private readonly int _leaveApiPageSize;
        private readonly int _leaveApiStartIndex;
        /// <summary>
        /// Minimum minutes between two Leave API reads, compared in SyncLeaveRequests against the
        /// last sync time; 0 lets every cycle read.
        /// </summary>
        private readonly int _leaveSyncIntervalMinutes;
        /// <summary>
        /// Base of the OAuth token endpoint; GetAccessToken appends the token path to it.
        /// </summary>
        private readonly string _accountsUrl;
        /// <summary>
        /// Base of the v3 API, used only by GetEntriesPage for attendance/entries.
        /// </summary>
        private readonly string _apiBaseUrl;
        /// <summary>
        /// Device codes written with live punches; the out code defaults to the in code, and a
        /// regularized punch switches to _regDeviceId when that is set.
        /// </summary>
        private readonly string _inDeviceId;
        private readonly string _outDeviceId;
        private readonly string _regDeviceId;
        /// <summary>
        /// Mode chosen by configuration. _useLatestApi starts from it every cycle, but GetFromDate
        /// may switch it for an initial back-fill, so code that needs the configured mode reads
        /// this field.
        /// </summary>
        private readonly bool _configuredLatestApi;
        private bool _useLatestApi;
        /// <summary>
        /// Base for the older People endpoints: forms, fetchLatestAttEntries, regularization, WFH
        /// requests and leave balances. The default history URL is derived from it.
        /// </summary>
        private readonly string _peopleApiUrl;
        /// <summary>
        /// Days back the first window starts when there is neither a checkpoint nor an initial from
        /// date.
        /// </summary>
        private readonly int _lookbackDays;
        /// <summary>
        /// Set only when Zoho_InitialFromDate holds a valid yyyy-MM-dd date; it is used when no
        /// checkpoint exists and drives the one-time back-fill.
        /// </summary>
        private readonly DateTime? _initialFromDate;
        /// <summary>
        /// Minutes subtracted from the checkpoint when a cycle starts, so punches recorded late
        /// near the previous cycle's end are read again; FinishCycle adds the same amount when it
        /// holds the checkpoint.
        /// </summary>
        private readonly int _overlapMinutes;
        /// <summary>
        /// Days per attendance/entries request, clamped to 1..30: a setting of 45 becomes 30 and 0
        /// becomes 1.
        /// </summary>
        private readonly int _entriesWindowDays;
        private readonly int _regularizationLookbackDays;
        /// <summary>
        /// State files next to the executable, used when the checkpoint or back-fill marker cannot
        /// be kept through the save handler.
        /// </summary>
        private readonly string _stateFile;
        private readonly string _backfillStateFile;
        /// <summary>
        /// Date pattern for from_date and to_date of attendance/entries; it is also accepted when
        /// reading an entry's origin_day.
        /// </summary>
        private readonly string _queryDateFormat;
        private readonly string _wfhViewName;
        private readonly string _wfhFormName;
        private readonly string _wfhEmployeeField;
        private readonly string _wfhFromField;
        private readonly string _wfhToField;
        private readonly string _wfhStatusField;
        private readonly string _wfhReasonField;
        private readonly string _wfhApprovedValue;
        private readonly string _wfhDateFormat;
        private readonly int _wfhLookbackDays;
        private readonly bool _employeeSyncEnabled;
        private readonly bool _employeeCreateMissing;
        private readonly string _employeeViewName;
        private readonly string _employeeIdField;
        private readonly string _employeeFirstNameField;
        private readonly string _employeeMiddleNameField;
        private readonly string _employeeLastNameField;
        private readonly string _employeeEmailField;
        private readonly string _employeePhoneField;
        private readonly string _employeeMobileField;
        private readonly string _employeeGenderField;
        private readonly string _employeeDateOfJoiningField;
        private readonly string _employeeStatusField;
        private readonly string _employeeDepartmentField;
        private readonly string _employeeDesignationField;
        private readonly string _employeeGradeField;
        private readonly string _employeeGradeNoField;
        private readonly string _employeeTypeField;
        private readonly string _employeeCategoryField;
        private readonly string _employeeDateFormat;
        private readonly int _employeeSyncIntervalMinutes;
        private readonly int _employeeOverlapMinutes;
        private readonly string _employeeSyncStateFile;
        private readonly string _defaultEmployeeDepartment;
        private readonly string _defaultEmployeeDesignation;
        private readonly string _defaultEmployeeGrade;
        private readonly string _defaultEmployeeGradeNo;
        private readonly string _defaultEmployeeType;
        private readonly string _defaultEmployeeCategory;
        /// <summary>
        /// Zoho_WFHSource picks the WFH source: "OnDuty" sets the first flag and "RequestApi" (the
        /// default) the second. Any other value leaves both false and reads the configured WFH form
        /// view. At most one flag is true, since both compare the same setting.
        /// </summary>
        private readonly bool _wfhOnDutySource;
        private readonly bool _wfhRequestApiSource;
        private readonly string _wfhRequestApiUrl;
        private readonly string _wfhRequestApiParams;
        private readonly string _wfhOnDutyField;
        private readonly string _wfhOnDutyValue;
        /// <summary>
        /// On Duty WFH days noticed while reading attendance entries in this cycle, one per
        /// employee and day; SaveOnDutyWfh or SaveOnDutyFallback saves them, and the list is then
        /// cleared.
        /// </summary>
        private readonly List<ZohoWfhRequest> _onDutyWfh = new List<ZohoWfhRequest>();
        /// <summary>
        /// Read once at construction: true unless the setting is exactly "false" (any case), so a
        /// missing setting enables the switch to fetchLatestAttEntries after a server error on
        /// attendance/entries.
        /// </summary>
        private readonly bool _latestFallbackOn500 =
            !string.Equals(ZohoConfigStore.Get("Zoho_EntriesFallbackToLatest") ?? "true", "false", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Text telling where this cycle's start came from, used only in the window log line.
        /// </summary>
        private string _fromSource = "";
        /// <summary>
        /// True while the cycle reads from Zoho_InitialFromDate and the matching back-fill marker
        /// is not stored; it lets a successful FinishCycle record the back-fill as done.
        /// </summary>
        private bool _initialBackfillPending;
        /// <summary>
        /// Persists a setting outside this process; when null, settings live only in memory through
        /// ZohoConfigStore.Override and checkpoints fall back to state files.
        /// </summary>
        private readonly Action<string, string> _saveSetting;
        /// <summary>
        /// Upper bound, in days before the cycle start, on how far back FinishCycle may hold the
        /// checkpoint.
        /// </summary>
        private readonly int _maxRetryDays;
        /// <summary>
        /// Per-cycle counters, reset at the start of Collect; any nonzero value makes FinishCycle
        /// hold the checkpoint instead of advancing it.
        /// </summary>
        private int _skippedPunches;
        private int _failedPunches;
        // Lists the employees of the Renvelio Employee master as zohoEmployeeId - Employee_Code_Id pairs (when
        // their Customizable Field 1 / Zoho mapping holds a Zoho ID) for the optional attendance history read.
        private readonly Func<IList<KeyValuePair<string, string>>> _listZohoEmployees;
        /// <summary>
        /// Set after the first WFH request record's field names are logged, so each instance logs
        /// them once.
        /// </summary>
        private bool _wfhFieldsLogged;
        /// <summary>
        /// True only after a Leave API read with no failed window and no repeated page; only then
        /// is a full look-back marked done.
        /// </summary>
        private bool _leaveReadComplete;
        /// <summary>
        /// Per-sync regularization counters, reset in SyncRegularizations and filled by
        /// CollectRegularizations across all its windows for the summary log.
        /// </summary>
        private int _regRecords;
        private int _regDays;
        private int _regSkipped;
        /// <summary>
        /// Set after the first regularization field names are logged, once per instance.
        /// </summary>
        private bool _regFieldsLogged;

        /// <summary>
        /// Only log and insertRawData are required; each other handler is optional and turns its
        /// kind of record on. Any numeric setting that is not an integer makes int.Parse throw
        /// here, and a malformed Zoho_InitialFromDate throws ConfigurationErrorsException, so a bad
        /// configuration stops construction.
        /// </summary>
        public ZohoAttendanceCollector(
            Action<string, string> log,
            Action<string, string, string, string, string> insertRawData,
            Action<ZohoPunchAudit> saveAudit = null,
            Action<ZohoRegularizationStatus> saveRegularization = null,
            Action<ZohoWfhRequest> saveWfhRequest = null,
            Func<string, string, string> resolveEmployeeCode = null,
            Action<ZohoEmployeeRecord> syncEmployeeMaster = null,
            Action<ZohoLeaveRequest> saveLeaveRequest = null,
            Action<string, string> saveSetting = null,
            Func<IList<KeyValuePair<string, string>>> listZohoEmployees = null)
        {
            _listZohoEmployees = listZohoEmployees;
            _saveLeaveRequest = saveLeaveRequest;
            _saveSetting = saveSetting;
            if (saveSetting != null)
            {
                // The shared limiter writes its state through the same save action, so a daily
                // block or per-API lock outlives the process.
                ZohoApiLimit.Persist = saveSetting;
            }
            // Blocks and locks saved by an earlier run are restored before any call, so a restart
            // does not resume calling Zoho while it is still blocked.
            ZohoApiLimit.Restore(ZohoConfigStore.Get("Zoho_ApiBlockedUntil"), ZohoConfigStore.Get("Zoho_ApiLimitReachedAt"));
            ZohoApiLimit.RestoreLocks(ZohoConfigStore.Get("Zoho_ApiLocks"));
            _log = log;
            _insertRawData = insertRawData;
            _saveAudit = saveAudit;
            _saveRegularization = saveRegularization;
            _saveWfhRequest = saveWfhRequest;
            _resolveEmployeeCode = resolveEmployeeCode;
            _syncEmployeeMaster = syncEmployeeMaster;

            // Trailing slashes are trimmed because every URL is built by appending paths that
            // start with "/".
            _accountsUrl = Setting("Zoho_AccountsUrl", "https://accounts.zoho.com").TrimEnd('/');
            _apiBaseUrl = Setting("Zoho_ApiBaseUrl", "https://people.zoho.com/people/api/v3").TrimEnd('/');
            _queryDateFormat = Setting("Zoho_QueryDateFormat", ZohoDateFormat);
            _inDeviceId = Setting("Zoho_InDeviceId", "ZOHO");
            _outDeviceId = Setting("Zoho_OutDeviceId", _inDeviceId);
            // Separate source code for days that passed through a regularization, so corrected punches are
            // visible in the raw data. Empty = keep the normal device code.
            _regDeviceId = Setting("Zoho_RegDeviceId", "");
            // Only "Entries" (any case) selects the attendance/entries API; any other text keeps
            // fetchLatestAttEntries.
            _configuredLatestApi = !string.Equals(Setting("Zoho_ApiMode", "Latest"), "Entries", StringComparison.OrdinalIgnoreCase);
            _useLatestApi = _configuredLatestApi;
            _peopleApiUrl = Setting("Zoho_PeopleApiUrl", "https://people.zoho.com/api").TrimEnd('/');
            _lookbackDays = int.Parse(Setting("Zoho_LookbackDays", "1"), Invariant);
            var initialFromText = (ZohoConfigStore.FromScreen("Zoho_InitialFromDate") ?? "").Trim();
            if (initialFromText.Length > 0)
            {
                DateTime initialFrom;
                // Exact yyyy-MM-dd only; any other shape fails construction instead of being
                // guessed.
                if (!DateTime.TryParseExact(initialFromText, "yyyy-MM-dd", Invariant, DateTimeStyles.None, out initialFrom))
                {
                    throw new ConfigurationErrorsException("Zoho_InitialFromDate must use yyyy-MM-dd format.");
                }
                _initialFromDate = initialFrom.Date;
            }
            // int.Parse without a fallback: a blank or non-numeric value in these settings throws
            // during construction.
            _overlapMinutes = int.Parse(Setting("Zoho_OverlapMinutes", "60"), Invariant);
            _entriesWindowDays = Math.Max(1, Math.Min(30, int.Parse(Setting("Zoho_EntriesWindowDays", "7"), Invariant)));
            // How many days an attendance read may keep failing before the checkpoint moves past it.
            _maxRetryDays = int.Parse(Setting("Zoho_MaxRetryDays", "7"), Invariant);
            _regularizationLookbackDays = int.Parse(Setting("Zoho_RegLookbackDays", "90"), Invariant);
            // Combined with the application base directory, so the file sits next to the
            // executable whatever the working directory is.
            _stateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZohoLastSync.txt");
            _backfillStateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZohoInitialBackfillCompleted.txt");
            // Consulted only when ZohoConfigStore does not manage modules; only the text "true"
            // (any case) enables it.
            _leaveSyncEnabled = string.Equals(Setting("Zoho_LeaveSyncEnabled", "false"), "true", StringComparison.OrdinalIgnoreCase);
            _leaveFormName = Setting("Zoho_LeaveFormName", "leave");
            _leaveViewName = Setting("Zoho_LeaveViewName", "");
            _leaveEmployeeField = Setting("Zoho_LeaveEmployeeField", "Employee ID");
            _leaveTypeField = Setting("Zoho_LeaveTypeField", "Leave Type");
            _leaveFromField = Setting("Zoho_LeaveFromField", "From");
            _leaveToField = Setting("Zoho_LeaveToField", "To");
            _leaveDaysField = Setting("Zoho_LeaveDaysField", "Days Taken");
            _leaveStatusField = Setting("Zoho_LeaveStatusField", "Approval Status");
            _leaveReasonField = Setting("Zoho_LeaveReasonField", "Reason for leave");
            _leaveDateFormat = Setting("Zoho_LeaveDateFormat", ZohoDateFormat);
            _leaveLookbackDays = int.Parse(Setting("Zoho_LeaveLookbackDays", "90"), Invariant);
            _leaveApiSource = !string.Equals(Setting("Zoho_LeaveSource", "LeaveApi"), "Form", StringComparison.OrdinalIgnoreCase);
            // The URL loses trailing ? and & and the extra parameters lose leading ones, so
            // LeaveApiUrl can join them with a single separator.
            _leaveApiUrl = Setting("Zoho_LeaveApiUrl", "https://people.zoho.com/api/v2/leavetracker/leaves/records").Trim().TrimEnd('?', '&');
            _leaveApiParams = Setting("Zoho_LeaveApiParams", "").Trim().TrimStart('?', '&');
            _leaveApiDateFormat = Setting("Zoho_LeaveApiDateFormat", "yyyy-MM-dd");
            _leaveLookaheadDays = Math.Max(0, int.Parse(Setting("Zoho_LeaveLookaheadDays", "60"), Invariant));
            // Clamp examples: a 400-day window becomes 365 and 0 becomes 1; a negative page size,
            // start index or interval becomes 0.
            _leaveApiWindowDays = Math.Max(1, Math.Min(365, int.Parse(Setting("Zoho_LeaveApiWindowDays", "31"), Invariant)));
            _leaveApiPageSize = Math.Max(0, int.Parse(Setting("Zoho_LeaveApiPageSize", "200"), Invariant));
            _leaveApiStartIndex = Math.Max(0, int.Parse(Setting("Zoho_LeaveApiStartIndex", "0"), Invariant));
            _leaveSyncIntervalMinutes = Math.Max(0, int.Parse(Setting("Zoho_LeaveSyncIntervalMinutes", "30"), Invariant));
            // Both flags read the same Zoho_WFHSource text, so for a value such as "Form" both are
            // false and the forms path is used.
            _wfhOnDutySource = string.Equals(Setting("Zoho_WFHSource", "RequestApi"), "OnDuty", StringComparison.OrdinalIgnoreCase);
            _wfhRequestApiSource = string.Equals(Setting("Zoho_WFHSource", "RequestApi"), "RequestApi", StringComparison.OrdinalIgnoreCase);
            // The default request URL follows the People API base; WfhRequestsUrl still turns a
            // singular "/wfh/request" ending into the plural.
            _wfhRequestApiUrl = Setting("Zoho_WFHRequestApiUrl", _peopleApiUrl + "/attendance/wfh/requests");
            _wfhRequestApiParams = Setting("Zoho_WFHRequestApiParams", "").Trim();
            _wfhOnDutyField = Setting("Zoho_WFHOnDutyField", "attendance_status");
            _wfhOnDutyValue = Setting("Zoho_WFHOnDutyValue", "WFH");
            _wfhViewName = Setting("Zoho_WFHViewName", "");
            _wfhFormName = Setting("Zoho_WFHFormName", "");
            _wfhEmployeeField = Setting("Zoho_WFHEmployeeField", "Employee ID");
            _wfhFromField = Setting("Zoho_WFHFromField", "From Date");
            _wfhToField = Setting("Zoho_WFHToField", "To Date");
            _wfhStatusField = Setting("Zoho_WFHStatusField", "Approval Status");
            _wfhReasonField = Setting("Zoho_WFHReasonField", "Reason");
            _wfhApprovedValue = Setting("Zoho_WFHApprovedValue", "Approved");
            _wfhDateFormat = Setting("Zoho_WFHDateFormat", ZohoDateFormat);
            _wfhLookbackDays = int.Parse(Setting("Zoho_WFHLookbackDays", "90"), Invariant);
            _employeeSyncEnabled = string.Equals(Setting("Zoho_EmployeeSyncEnabled", "false"), "true", StringComparison.OrdinalIgnoreCase);
            _employeeCreateMissing = string.Equals(Setting("Zoho_EmployeeCreateMissing", "false"), "true", StringComparison.OrdinalIgnoreCase);
            _employeeViewName = Setting("Zoho_EmployeeViewName", "P_EmployeeView");
            _employeeIdField = Setting("Zoho_EmployeeIdField", "Employee ID");
            _employeeFirstNameField = Setting("Zoho_EmployeeFirstNameField", "First Name");
            _employeeMiddleNameField = Setting("Zoho_EmployeeMiddleNameField", "Middle Name");
            _employeeLastNameField = Setting("Zoho_EmployeeLastNameField", "Last Name");
            _employeeEmailField = Setting("Zoho_EmployeeEmailField", "Email address");
            _employeePhoneField = Setting("Zoho_EmployeePhoneField", "Phone Number");
            _employeeMobileField = Setting("Zoho_EmployeeMobileField", "Mobile");
            _employeeGenderField = Setting("Zoho_EmployeeGenderField", "Gender");
            _employeeDateOfJoiningField = Setting("Zoho_EmployeeDateOfJoiningField", "Date of joining");
            _employeeStatusField = Setting("Zoho_EmployeeStatusField", "Employee Status");
            _employeeDepartmentField = Setting("Zoho_EmployeeDepartmentField", "Department");
            _employeeDesignationField = Setting("Zoho_EmployeeDesignationField", "Designation");
            _employeeGradeField = Setting("Zoho_EmployeeGradeField", "Grade");
            _employeeGradeNoField = Setting("Zoho_EmployeeGradeNoField", "Grade No");
            _employeeTypeField = Setting("Zoho_EmployeeTypeField", "Employee Type");
            _employeeCategoryField = Setting("Zoho_EmployeeCategoryField", "Employee Category");
            _employeeDateFormat = Setting("Zoho_EmployeeDateFormat", ZohoDateFormat);
            _employeeSyncIntervalMinutes = int.Parse(Setting("Zoho_EmployeeSyncIntervalMinutes", "60"), Invariant);
            _employeeOverlapMinutes = int.Parse(Setting("Zoho_EmployeeOverlapMinutes", "5"), Invariant);
            _employeeSyncStateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZohoEmployeeLastSync.txt");
            _defaultEmployeeDepartment = Setting("Zoho_DefaultEmployeeDepartment", "");
            _defaultEmployeeDesignation = Setting("Zoho_DefaultEmployeeDesignation", "");
            _defaultEmployeeGrade = Setting("Zoho_DefaultEmployeeGrade", "");
            _defaultEmployeeGradeNo = Setting("Zoho_DefaultEmployeeGradeNo", "");
            _defaultEmployeeType = Setting("Zoho_DefaultEmployeeType", "");
            _defaultEmployeeCategory = Setting("Zoho_DefaultEmployeeCategory", "");
        }

        /// <summary>
        /// Only the text "true" (any case) enables collection; a missing setting means disabled.
        /// </summary>
        public static bool IsEnabled()
        {
            return string.Equals(Setting("Zoho_Enabled", "false"), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs one collection cycle and never throws to its caller: scope, daily-limit and other
        /// errors are logged here. The order is fixed: employee master, then the window and
        /// punches, then history, regularizations, WFH and leave, then the checkpoint. A failing
        /// punch read still lets the other syncs run but keeps the checkpoint where it was.
        /// </summary>
        public void Collect()
        {
            // Seeds the call counter from the stored usage on the first call and persists it, so
            // today's count is known before the block check.
            SaveApiUsage();
            string stopReason;
            // While the daily limit is active, nothing is called at all this cycle; FirstNotice
            // keeps the pause message to one log line.
            if (ZohoApiLimit.Blocked(out stopReason))
            {
                if (ZohoApiLimit.FirstNotice("ZohoCollect"))
                {
                    _log("ZohoCollect", "Collection paused. " + stopReason);
                }
                return;
            }
            try
            {
                // Evaluated once; when attendance is off, the cycle runs only the WFH and leave
                // syncs and returns without touching the checkpoint.
                var attendanceReady = ModuleReady("ATTENDANCE");
                _skippedPunches = 0;
                _failedPunches = 0;
                // One timestamp serves the whole cycle: end of the read window, reference for
                // look-backs and intervals, and checkpoint value on success.
                var runStart = DateTime.Now;
                // The employee sync reads forms, so it runs only when the Forms module is ready;
                // its failures are contained here so attendance still runs.
                if (_employeeSyncEnabled && ModuleReady("FORMS"))
                {
                    if (_syncEmployeeMaster == null)
                    {
                        throw new ConfigurationErrorsException("Zoho employee master sync is enabled but no Renvelio employee sync handler was supplied.");
                    }
                    try
                    {
                        CollectEmployeeMasterData(runStart);
                    }
                    catch (ZohoScopeException scopeEx)
                    {
                        // Forms (employee view) scope missing: retried every 60 minutes on its own. The attendance
                        // collection below is unaffected.
                        LogScopeSkipped("ZohoEmployeeSync", scopeEx);
                    }
                    catch (ZohoBudgetException)
                    {
                        // Today's Zoho API budget is used; the next day's first cycle continues.
                    }
                    catch (Exception ex)
                    {
                        _log("ZohoEmployeeSync", "Employee master sync failed; attendance collection continues. " + ex.Message);
                    }
                }
                else if (_employeeSyncEnabled)
                {
                    _log("ZohoEmployeeSync", "Employee master sync not run: it reads the Zoho employee view with the Forms module (scope ZOHOPEOPLE.forms.READ). Switch the Forms module on and give the refresh token that scope, or turn the sync off. Employees are still created from the attendance punches.");
                }

                // Reset every cycle because GetFromDate may have switched the mode for a back-fill
                // in an earlier cycle.
                _useLatestApi = _configuredLatestApi;
                _initialBackfillPending = false;
                // GetFromDate may switch _useLatestApi and set _initialBackfillPending, so it must
                // run after the two resets above.
                var from = GetFromDate(runStart);
                // The entries read includes today: windows run up to and including this date.
                var to = runStart.Date;
                _log("ZohoCollect", "Collection window " + from.ToString("yyyy-MM-dd HH:mm", Invariant)
                    + " to " + (_useLatestApi ? runStart.ToString("yyyy-MM-dd HH:mm", Invariant) : to.ToString("yyyy-MM-dd", Invariant))
                    + " (from = " + _fromSource + ", " + (_useLatestApi ? "Latest API" : "Entries API") + ").");

                // With attendance off, WFH and leave still use the computed from, but no punch
                // read, history or regularization happens.
                if (!attendanceReady)
                {
                    SyncWfhRequests(from, runStart);
                    SyncLeaveRequests(from, runStart);
                    return;
                }
                // In entries mode a from after today, such as an initial from date in the future,
                // is a configuration error; the latest mode clamps its range itself.
                if (!_useLatestApi && from.Date > to)
                {
                    throw new ConfigurationErrorsException("Zoho_InitialFromDate cannot be later than today.");
                }
                if (_useLatestApi)
                {
                    var insertedLatest = 0;
                    var latestOk = true;
                    try
                    {
                        // Returns the punches passed to raw data; a range longer than the latest
                        // limit is cut, and its older part is scheduled for the history read.
                        insertedLatest = CollectLatest(runStart, from);
                    }
                    catch (ZohoScopeException)
                    {
                        // A scope error goes to the outer handler, which logs it once; the
                        // remaining syncs of this cycle are then skipped.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including the daily limit (which is logged
                        // elsewhere), marks the cycle failed; the other syncs still run, but the
                        // checkpoint stays put.
                        latestOk = false;
                        if (!(ex is ZohoDailyLimitException))
                        {
                            _log("ZohoCollect", "Collect(); attendance (latest) failed, regularization / WFH / leave still run. Error : " + ex);
                        }
                    }
                    // History runs after the live read, so a range that CollectLatest scheduled in
                    // this cycle already gets its first slice.
                    CollectHistory();
                    SyncRegularizations(runStart, to);
                    SyncWfhRequests(from, runStart);
                    SyncLeaveRequests(from, runStart);
                    // No FinishCycle: the checkpoint keeps its old value, so the next cycle reads
                    // the same window again.
                    if (!latestOk)
                    {
                        return;
                    }
                    // The back-fill marker is written only when the checkpoint actually advanced,
                    // so a held or failed cycle repeats the back-fill.
                    if (FinishCycle(runStart, "latest", insertedLatest, from) && _initialBackfillPending)
                    {
                        SaveInitialBackfillCompleted();
                    }
                    Console.WriteLine("Zoho attendance (latest): " + insertedLatest + " punch(es) collected since "
                        + from.ToString("dd-MMM-yyyy HH:mm", Invariant));
                    return;
                }
                var insertedTotal = 0;
                var entriesOk = true;
                try
                {
                    // Shared by every window and retry of this cycle, so an entry returned twice
                    // is processed once.
                    var seenEntries = new HashSet<string>();
                    // Days that still failed are only logged; the _failedPunches count makes
                    // FinishCycle hold the checkpoint so they are read again.
                    var failedDays = new List<string>();
                    // Walks the range in windows of _entriesWindowDays. With 7-day windows and a
                    // 10-day range, the first call covers days 1 to 7 and the second days 8 to 10,
                    // since the last window is cut at today.
                    for (var day = from.Date; day <= to; day = day.AddDays(_entriesWindowDays))
                    {
                        var windowTo = day.AddDays(_entriesWindowDays - 1) < to ? day.AddDays(_entriesWindowDays - 1) : to;
                        try
                        {
                            insertedTotal += CollectEntriesWindow(day, windowTo, seenEntries);
                        }
                        catch (ZohoServerException serverEx) when (_latestFallbackOn500)
                        {
                            // Read the whole range through fetchLatestAttEntries instead; days beyond its reach are
                            // scheduled for the history read.
                            _log("ZohoCollect", "attendance/entries (v3) answered a server error for "
                                + day.ToString("yyyy-MM-dd", Invariant) + " - " + windowTo.ToString("yyyy-MM-dd", Invariant)
                                + "; reading " + from.ToString("yyyy-MM-dd", Invariant)
                                + " to now through fetchLatestAttEntries instead. " + serverEx.Message);
                            // The whole range from the cycle start goes through CollectLatest,
                            // which schedules older days for history. The failed list is cleared
                            // and the window loop ends, because that read replaces all remaining
                            // windows.
                            insertedTotal += CollectLatest(runStart, from);
                            failedDays.Clear();
                            break;
                        }
                        catch (ZohoServerException ex)
                        {
                            // A one-day window cannot be split further, so its failure is recorded
                            // directly.
                            if (day == windowTo)
                            {
                                failedDays.Add(day.ToString("yyyy-MM-dd", Invariant));
                                // Counted as a failed punch so that FinishCycle holds the
                                // checkpoint.
                                _failedPunches += 1;
                                _log("ZohoCollect", "attendance/entries failed for " + day.ToString("yyyy-MM-dd", Invariant)
                                    + "; continuing with the next day. " + ex.Message);
                                continue;
                            }
                            // A bad day inside a range must not stop the rest: read the range day by day and log
                            // each day that keeps failing.
                            _log("ZohoCollect", "attendance/entries failed for " + day.ToString("yyyy-MM-dd", Invariant)
                                + " - " + windowTo.ToString("yyyy-MM-dd", Invariant)
                                + "; reading that range one day at a time. " + ex.Message);
                            // Retries the failed window one day at a time; a day that succeeds
                            // adds its punches, and one that fails is recorded.
                            for (var retryDay = day; retryDay <= windowTo; retryDay = retryDay.AddDays(1))
                            {
                                try
                                {
                                    insertedTotal += CollectEntriesWindow(retryDay, retryDay, seenEntries);
                                }
                                catch (ZohoServerException dayEx)
                                {
                                    failedDays.Add(retryDay.ToString("yyyy-MM-dd", Invariant));
                                    _failedPunches += 1;
                                    _log("ZohoCollect", "attendance/entries failed for " + retryDay.ToString("yyyy-MM-dd", Invariant)
                                        + "; continuing with the next day. " + dayEx.Message);
                                }
                            }
                        }
                    }
                    if (failedDays.Count > 0)
                    {
                        _log("ZohoCollect", "Zoho server error on " + failedDays.Count + " day(s): "
                            + string.Join(", ", failedDays.ToArray())
                            + ". They are read again on the next cycles.");
                        // During an initial back-fill with fetchLatestAttEntries configured, the
                        // last 24 hours are also read through CollectLatest. Because 24 hours
                        // exceed its limit, that call schedules yesterday and today for history
                        // and reads the recent part live; its errors are only logged.
                        if (_initialBackfillPending && _configuredLatestApi)
                        {
                            try
                            {
                                insertedTotal += CollectLatest(runStart, runStart.AddHours(-24));
                            }
                            catch (Exception latestEx)
                            {
                                _log("ZohoCollect", "Latest API fallback failed: " + latestEx.Message);
                            }
                        }
                    }
                }
                catch (ZohoScopeException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Failures other than per-day server errors land here: a non-success status
                    // from GetEntriesPage, a failing fallback read or the daily limit abandon the
                    // whole entries read for this cycle.
                    entriesOk = false;
                    _log("ZohoCollect", "Collect(); attendance (entries) failed, regularization / WFH / leave still run. Error : " + ex);
                }
                CollectHistory();
                SyncRegularizations(runStart, to);
                SyncWfhRequests(from, runStart);
                SyncLeaveRequests(from, runStart);
                if (!entriesOk)
                {
                    return;
                }
                if (FinishCycle(runStart, "entries", insertedTotal, from) && _initialBackfillPending)
                {
                    SaveInitialBackfillCompleted();
                }
                Console.WriteLine("Zoho attendance: " + insertedTotal + " punch(es) collected for "
                    + from.ToString(ZohoDateFormat, Invariant) + " - " + to.ToString(ZohoDateFormat, Invariant));
            }
            catch (ZohoScopeException scopeException)
            {
                // OAuth scope not granted: logged once; the module's calls are skipped for 60 minutes.
                LogScopeSkipped("ZohoCollect", scopeException);
            }
            catch (ZohoDailyLimitException limitException)
            {
                if (ZohoApiLimit.FirstNotice("ZohoCollect"))
                {
                    _log("ZohoCollect", "Collection paused. " + limitException.Message);
                }
            }
            catch (Exception ex)
            {
                _log("ZohoCollect", "Collect(); Error : " + ex);
            }
            finally
            {
                // Usage is persisted however the cycle ended, so calls made before an exception
                // still count after a restart.
                SaveApiUsage();
            }
        }

        /// <summary>
        /// Reads one date range of attendance/entries page by page and returns the punches written.
        /// The next offset is the number of distinct employees on the page, so a page with entries
        /// of 25 employees moves the offset by 25. Reading stops at an empty page, at a page
        /// without a new entry, or at one without employee ids.
        /// </summary>
        private int CollectEntriesWindow(DateTime windowFrom, DateTime windowTo, HashSet<string> seenEntries)
        {
            var inserted = 0;
            var offset = 0;
            while (true)
            {
                // Server errors propagate to Collect, which decides between a day-by-day retry and
                // the latest fallback.
                var entries = GetEntriesPage(windowFrom, windowTo, offset);
                if (entries == null || entries.Count == 0)
                {
                    break;
                }
                var unseenEntries = 0;
                var pageEmployees = new HashSet<string>();
                foreach (var entryToken in entries)
                {
                    // Employees are counted even for entries already seen, since the offset
                    // follows the employees on the page, not the new entries.
                    var zohoId = Str(entryToken, "employee", "zoho_id") ?? Str(entryToken, "employee", "id");
                    if (zohoId != null)
                    {
                        pageEmployees.Add(zohoId);
                    }
                    // The same entry can come back in a later window or page.
                    var entryKey = GetEntryKey(entryToken);
                    // HashSet.Add returns false for a key already seen, and that entry is skipped.
                    if (!seenEntries.Add(entryKey))
                    {
                        continue;
                    }
                    unseenEntries += 1;
                    // On Duty WFH days are gathered only here, so they exist only in the entries
                    // mode.
                    TrackOnDutyWfh(entryToken);
                    try
                    {
                        // A failing entry is counted and logged; a punch it already inserted, for
                        // example punch_in before a failing punch_out, stays written.
                        inserted += ProcessEntry(entryToken);
                    }
                    catch (Exception ex)
                    {
                        // Continue with the rest of the data: one unexpected shape in one entry must not stop
                        // the whole batch.
                        _failedPunches += 1;
                        _log("ZohoCollect", "ProcessEntry(); entry " + entryKey
                            + " failed, continuing with the rest. " + ex.Message);
                    }
                }
                // A page that adds nothing new ends the read, so a repeated page cannot loop forever.
                if (unseenEntries == 0 || pageEmployees.Count == 0)
                {
                    break;
                }
                // The next page follows the employees of this one.
                offset += pageEmployees.Count;
            }
            return inserted;
        }

        /// <summary>
        /// Turns one attendance/entries item into up to two raw punches, in and out, and returns
        /// how many were written. An entry without any punch text returns 0 before any lookup. An
        /// entry with punches but no employee id throws, which CollectEntriesWindow counts as
        /// failed.
        /// </summary>
        private int ProcessEntry(JToken entry)
        {
            if (!HasPunch(entry))
            {
                return 0;
            }
            // The id under employee.id wins over zoho_id and over a flat employeeId.
            var zohoEmployeeId = Str(entry, "employee", "id") ?? Str(entry, "employee", "zoho_id") ?? Str(entry, "employeeId");
            if (String.IsNullOrWhiteSpace(zohoEmployeeId))
            {
                throw new FormatException("Zoho attendance entry " + Str(entry, "entry_id") + " has no employee id.");
            }
            var zohoEmployeeName = GetEmployeeName(entry["employee"]);
            var employeeCodeId = ResolveEmployeeCodeId(zohoEmployeeId, zohoEmployeeName);
            // With a resolver and no unique match, the punch is counted as skipped but processing
            // continues: audit rows are still saved with a blank code, while InsertPunch is not
            // called.
            if (_resolveEmployeeCode != null && String.IsNullOrWhiteSpace(employeeCodeId))
            {
                _skippedPunches += 1;
                _log("ZohoCollect", "ProcessEntry(); No unique Employee_Code_Id match for Zoho employee "
                    + zohoEmployeeId + " (" + zohoEmployeeName.Trim() + "); raw punch will be skipped.");
            }

            var inserted = 0;
            // The same key CollectEntriesWindow uses for deduplication, reused as the audit
            // EntryId of both punches.
            var entryKey = GetEntryKey(entry);
            inserted += ProcessEntryPunch(entry, entryKey, zohoEmployeeId, employeeCodeId, "punch_in", "In", _inDeviceId);
            inserted += ProcessEntryPunch(entry, entryKey, zohoEmployeeId, employeeCodeId, "punch_out", "Out", _outDeviceId);
            return inserted;
        }

        /// <summary>
        /// Handles one side of an entry. The raw punch is written only when there is an employee
        /// code, and the audit row whenever an audit handler exists. Returns 1 when a raw punch was
        /// written.
        /// </summary>
        private int ProcessEntryPunch(JToken entry, string entryKey, string zohoEmployeeId, string employeeCodeId,
            string field, string punchType, string normalDevice)
        {
            var punch = entry[field];
            // A missing side (entry[field] is null) yields null here and returns 0.
            var punchText = Str(punch, "punch");
            if (String.IsNullOrWhiteSpace(punchText))
            {
                return 0;
            }
            // Regularized punches are stored under their own device code when Zoho_RegDeviceId is set.
            var source = Str(punch, "source");
            var inserted = 0;
            if (!String.IsNullOrWhiteSpace(employeeCodeId))
            {
                // Source "Regularization" (any case) routes the punch to the regularization device
                // code when one is configured.
                inserted = InsertPunch(employeeCodeId, punchText, PunchDevice(normalDevice, String.Equals(source, "Regularization", StringComparison.OrdinalIgnoreCase)));
            }

            if (_saveAudit != null)
            {
                // ParseExact throws FormatException for a text outside PunchFormats, which the
                // caller counts as a failed entry; with an employee code, InsertPunch would
                // already have thrown for the same text.
                var parsedTime = DateTime.ParseExact(punchText, PunchFormats, Invariant, DateTimeStyles.None);
                _saveAudit(new ZohoPunchAudit
                {
                    EntryId = entryKey,
                    EmployeeId = zohoEmployeeId,
                    EmployeeCodeId = employeeCodeId,
                    PunchType = punchType,
                    PunchTime = parsedTime,
                    Source = source,
                    // The capture location field name varies; take the first one present.
                    Location = Str(punch, "location", "name") ?? Str(punch, "location") ?? Str(punch, "punch_location") ?? Str(punch, "location_name"),
                    AttendanceStatus = Str(entry, "attendance_status") ?? Str(punch, "attendance_status")
                });
            }
            return inserted;
        }

        /// <summary>
        /// True when either side has non-blank punch text.
        /// </summary>
        private static bool HasPunch(JToken entry)
        {
            return !String.IsNullOrWhiteSpace(Str(entry, "punch_in", "punch"))
                || !String.IsNullOrWhiteSpace(Str(entry, "punch_out", "punch"));
        }

        /// <summary>
        /// Without a resolver the trimmed Zoho id is the code, and a null id gives an empty string.
        /// </summary>
        private string ResolveEmployeeCodeId(string zohoEmployeeId, string zohoEmployeeName)
        {
            return _resolveEmployeeCode != null
                ? _resolveEmployeeCode(zohoEmployeeId, zohoEmployeeName)
                : (zohoEmployeeId ?? "").Trim();
        }

        /// <summary>
        /// Returns the first non-null of several name keys, trimmed. Otherwise it joins first,
        /// middle and last names with spaces, and missing parts become empty strings: a record with
        /// only a first name yields that name followed by two spaces, so callers trim.
        /// </summary>
        private static string GetEmployeeName(JToken employee)
        {
            var name = Str(employee, "name")
                ?? Str(employee, "full_name")
                ?? Str(employee, "employee_name")
                ?? Str(employee, "employeeName")
                ?? Str(employee, "display_name");
            if (!String.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }
            return string.Join(" ", new[]
                {
                    Str(employee, "first_name") ?? Str(employee, "firstName"),
                    Str(employee, "middle_name") ?? Str(employee, "middleName"),
                    Str(employee, "last_name") ?? Str(employee, "lastName")
                });
        }

        /// <summary>
        /// Key that recognizes the same entry across pages, windows and audit rows. Zoho's entry_id
        /// is used as is; otherwise a SHA-256 hash of identifying fields is returned as "SYN-" plus
        /// 64 hex digits, so equal inputs always give the same key.
        /// </summary>
        private static string GetEntryKey(JToken entry)
        {
            var entryId = Str(entry, "entry_id");
            if (!string.IsNullOrWhiteSpace(entryId))
            {
                return entryId;
            }

            var employeeId = Str(entry, "employee", "id") ?? Str(entry, "employee", "zoho_id") ?? "";
            var createdTime = Str(entry, "created_time");
            var onDutyRecordId = Str(entry, "on_duty", "record_id") ?? "";
            var hourlyPermissionRecordId = Str(entry, "hourly_permission", "record_id") ?? "";
            var recordId = Str(entry, "record_id") ?? "";
            // The clue prefers created_time, then the presence of related record ids (which are
            // themselves part of the identity), and only then the punch texts.
            var entryClue = !string.IsNullOrWhiteSpace(createdTime) ? "created:" + createdTime
                : !string.IsNullOrWhiteSpace(recordId + onDutyRecordId + hourlyPermissionRecordId) ? "related-record"
                : "punch:" + Str(entry, "punch_in", "punch") + "|" + Str(entry, "punch_out", "punch");
            var identity = employeeId + "|"
                + Str(entry, "origin_day") + "|"
                + entryClue + "|"
                + Str(entry, "created_by") + "|"
                + recordId + "|"
                + onDutyRecordId + "|"
                + hourlyPermissionRecordId;
            // Without an employee id, or with nothing identifying at all, the whole compact JSON
            // of the entry is hashed, so any change to such an entry gives it a new key.
            if (String.IsNullOrWhiteSpace(employeeId) || (!HasPunch(entry) && String.IsNullOrWhiteSpace(createdTime + recordId + onDutyRecordId + hourlyPermissionRecordId)))
            {
                identity = entry.ToString(Newtonsoft.Json.Formatting.None);
            }
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(identity));
                // BitConverter gives pairs such as "3F-A0"; removing the dashes leaves 64
                // uppercase hex characters.
                return "SYN-" + BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>normalDevice, or Zoho_RegDeviceId for a day that passed through a regularization.</summary>
        private string PunchDevice(string normalDevice, bool regularised)
        {
            // With Zoho_RegDeviceId empty, every punch keeps its normal in or out code; when it is
            // set, only regularized punches take it.
            return regularised && _regDeviceId != "" ? _regDeviceId : normalDevice;
        }

        /// <summary>
        /// Pages through the configured employee form view with a 1-based sIndex and rec_limit 200,
        /// and hands each valid record to the employee handler; returns how many were sent. The
        /// state file is written only after the last page, so a failure midway leaves the old time
        /// and the next run repeats the read.
        /// </summary>
        private int CollectEmployeeMasterData(DateTime runStart)
        {
            if (!WithinBudget("ZohoEmployeeSync"))
            {
                return 0;
            }
            DateTime lastSyncUtc;
            // A missing or unparsable state file makes allowIncremental false, which means no
            // interval gate and no modified-time filter, so the first run reads everything.
            var allowIncremental = DateTime.TryParseExact(File.Exists(_employeeSyncStateFile) ? File.ReadAllText(_employeeSyncStateFile).Trim() : "",
                "o", Invariant, DateTimeStyles.RoundtripKind, out lastSyncUtc);
            // Interval gate: runs happen at most once per Zoho_EmployeeSyncIntervalMinutes; the first run always
            // goes ahead. 0 disables the gate.
            if (allowIncremental && _employeeSyncIntervalMinutes > 0 &&
                (runStart.ToUniversalTime() - lastSyncUtc.ToUniversalTime()).TotalMinutes < _employeeSyncIntervalMinutes)
            {
                // Example: with a 60-minute interval, a last run at 10:00 UTC and this run at
                // 10:40, 40 is below 60 and the sync is not due.
                _log("ZohoEmployeeSync", "Employee master sync not due yet (every " + _employeeSyncIntervalMinutes
                    + " minutes); last run " + lastSyncUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Invariant) + ".");
                return 0;
            }
            var modifiedParameter = "";
            // Full fetch unless Zoho_EmployeeFullFetch is switched off; then only records modified since the last
            // run (with an overlap) are read.
            if (allowIncremental && !String.Equals(Setting("Zoho_EmployeeFullFetch", "true"), "true", StringComparison.OrdinalIgnoreCase))
            {
                // Zoho expects milliseconds since 1970 UTC. The overlap reaches back before the
                // last run: a last sync at 10:00 UTC with a 5-minute overlap filters on records
                // modified since 09:55.
                var modifiedSinceMilliseconds = (long)(lastSyncUtc.AddMinutes(-_employeeOverlapMinutes).ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                modifiedParameter = "&modifiedtime=" + modifiedSinceMilliseconds.ToString(Invariant);
            }

            var totalSent = 0;
            var totalFetched = 0;
            // Request the maximum page size and page forward with sIndex until a short page, so every employee
            // is sent to the Renvelio sync.
            var startIndex = 1;
            while (true)
            {
                var fetchUrl = _peopleApiUrl + "/forms/" + Uri.EscapeDataString(_employeeViewName)
                    + "/records?sIndex=" + startIndex + "&rec_limit=200" + modifiedParameter;
                _log("ZohoEmployeeSync", "Fetching Zoho employee view " + _employeeViewName + " starting at record " + startIndex
                    + (string.IsNullOrEmpty(modifiedParameter) ? " (full fetch)." : " (modified-record fetch)."));
                // Module "FORMS" selects the credentials and module checks used for this call.
                var body = SendWithRetry(fetchUrl, "FORMS");
                var response = JToken.Parse(body);
                // Accepts a bare array, response.result or a top-level result; anything else is a
                // format error that aborts the sync.
                var result = response as JArray
                    ?? (response["response"] != null ? response["response"]["result"] as JArray : response["result"] as JArray);
                if (result == null)
                {
                    throw new FormatException("Zoho employee fetch response has no records array.");
                }

                foreach (var record in result)
                {
                    if (ProcessEmployeeRecord(record))
                    {
                        totalSent += 1;
                    }
                }
                totalFetched += result.Count;
                // A page shorter than 200 is the last one, so a final page of exactly 200 always
                // costs one more call.
                if (result.Count < 200)
                {
                    break;
                }
                startIndex += result.Count;
            }

            // Stored as round-trip UTC text, which the "o" parse above reads back.
            File.WriteAllText(_employeeSyncStateFile, runStart.ToUniversalTime().ToString("o", Invariant));
            _log("ZohoEmployeeSync", "Employee master sync completed. Zoho records fetched: " + totalFetched
                + "; valid records sent to Renvelio sync: " + totalSent + ".");
            return totalSent;
        }

        /// <summary>
        /// Maps one view record to an employee record and sends it. Returns false without calling
        /// the handler for a non-object or for a record without an employee id.
        /// </summary>
        private bool ProcessEmployeeRecord(JToken record)
        {
            if (record == null || record.Type != JTokenType.Object)
            {
                return false;
            }
            // The configured field is tried first, then common spellings; lookups ignore case.
            var zohoEmployeeId = RecordField(record, _employeeIdField, "Employee ID", "EmployeeID", "Employee Code", "Employee_Code_Id", "Employee_ID", "EmpID", "Emp ID", "EmployeeCode");
            if (String.IsNullOrWhiteSpace(zohoEmployeeId))
            {
                var shownFields = new List<string>();
                foreach (var property in ((JObject)record).Properties())
                {
                    // Only the first 40 names are listed, so the log line stays bounded on wide
                    // records.
                    if (shownFields.Count < 40)
                    {
                        shownFields.Add(property.Name);
                    }
                }
                _log("ZohoEmployeeSync", "Employee master record skipped: no Employee ID found in field '" + _employeeIdField + "'. Fields in the record: " + string.Join(", ", shownFields.ToArray()) + ". Set the matching field name in Zoho_EmployeeIdField.");
                return false;
            }
            var firstName = RecordField(record, _employeeFirstNameField, "First Name", "FirstName", "First_Name");
            if (String.IsNullOrWhiteSpace(firstName))
            {
                var fullName = RecordField(record, "Full Name", "Name", "Display Name", "Employee Name", "EmployeeName");
                // Without a first name, the first whitespace-separated word of a full name is
                // used, and without a full name the employee id itself, so the handler always gets
                // a non-blank first name.
                firstName = String.IsNullOrWhiteSpace(fullName) ? zohoEmployeeId : fullName.Split(new char[0], StringSplitOptions.RemoveEmptyEntries)[0];
            }
            var dateOfJoiningText = RecordField(record, _employeeDateOfJoiningField, "Date of joining", "Dateofjoining", "Date Of Joining");
            DateTime dateOfJoining;
            DateTime? parsedDateOfJoining = null;
            if (!string.IsNullOrWhiteSpace(dateOfJoiningText))
            {
                // The configured format is tried first, then a general invariant-culture parse;
                // only the date part is kept.
                if (DateTime.TryParseExact(dateOfJoiningText, _employeeDateFormat, Invariant, DateTimeStyles.None, out dateOfJoining)
                    || DateTime.TryParse(dateOfJoiningText, Invariant, DateTimeStyles.None, out dateOfJoining))
                {
                    parsedDateOfJoining = dateOfJoining.Date;
                }
                else
                {
                    // DateOfJoining stays null in the record sent to the handler.
                    _log("ZohoEmployeeSync", "Date of joining '" + dateOfJoiningText + "' of Employee ID " + zohoEmployeeId + " could not be read; today's date is used.");
                }
            }
            var employeeStatus = RecordField(record, _employeeStatusField, "Employee Status", "Employeestatus", "Status");
            // CreateIfMissing carries Zoho_EmployeeCreateMissing, so the handler decides whether
            // unknown ids become new employees.
            _syncEmployeeMaster(new ZohoEmployeeRecord
            {
                EmployeeId = zohoEmployeeId.Trim(),
                FirstName = firstName.Trim(),
                MiddleName = RecordField(record, _employeeMiddleNameField, "Middle Name", "MiddleName"),
                LastName = RecordField(record, _employeeLastNameField, "Last Name", "LastName"),
                Email = RecordField(record, _employeeEmailField, "Email address", "EmailID", "Email ID"),
                Phone = RecordField(record, _employeePhoneField, "Phone Number", "Phone"),
                Mobile = RecordField(record, _employeeMobileField, "Mobile", "Mobile Number", "MobileNumber"),
                Gender = RecordField(record, _employeeGenderField, "Gender"),
                DateOfJoining = parsedDateOfJoining,
                EmployeeStatus = employeeStatus,
                Department = RecordField(record, _employeeDepartmentField, "Department", "Organization Level 1"),
                Designation = RecordField(record, _employeeDesignationField, "Designation", "Job Title"),
                Grade = RecordField(record, _employeeGradeField, "Grade", "Grade Name"),
                GradeNo = RecordField(record, _employeeGradeNoField, "Grade No", "GradeNo"),
                EmployeeType = RecordField(record, _employeeTypeField, "Employee Type", "EmployeeType"),
                EmployeeCategory = RecordField(record, _employeeCategoryField, "Employee Category", "EmployeeCategory"),
                CreateIfMissing = _employeeCreateMissing
            });
            return true;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed: the configured field name first, then the
        /// aliases in order. Returns null when none has a value, and a blank configured name is
        /// skipped by GetObjectValue.
        /// </summary>
        private static string RecordField(JToken record, string configuredName, params string[] aliases)
        {
            var value = TokenText(GetObjectValue(record, configuredName));
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
            foreach (var alias in aliases)
            {
                value = TokenText(GetObjectValue(record, alias));
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Tries the exact key first, then a case-insensitive scan that returns the first matching
        /// property in document order. Returns null for a non-object or a blank name.
        /// </summary>
        private static JToken GetObjectValue(JToken token, string propertyName)
        {
            var obj = token as JObject;
            if (obj == null || String.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }
            var direct = obj[propertyName];
            if (direct != null)
            {
                return direct;
            }
            foreach (var property in obj.Properties())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Object values reduce to displayValue, value, name or id, in that order, so
        /// {"displayValue":"Sales","id":"12"} gives "Sales". Arrays, objects without those keys and
        /// JSON null give null; other scalars become invariant text, so 12.5 becomes "12.5".
        /// </summary>
        private static string TokenText(JToken token)
        {
            var obj = token as JObject;
            if (obj != null)
            {
                return TokenText(obj["displayValue"] ?? obj["value"] ?? obj["name"] ?? obj["id"]);
            }
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Array || token.Type == JTokenType.Object
                ? null
                : Convert.ToString(((JValue)token).Value, Invariant);
        }

        /// <summary>
        /// What the history read still has to do. fetchLatestAttEntries keeps its 10-hour limit, so older days are
        /// planned over getAttendanceEntries per employee and day, posting each old day's punches under their own date.
        /// </summary>
        private void ScheduleHistory(DateTime fromDate, DateTime toDate)
        {
            // Merges the requested range into the stored one, so the stored range only widens.
            // With a stored range of days 10 to 12, a request for 11 to 14 becomes 10 to 14 and
            // keeps the cursor. A request for 8 to 12 becomes 8 to 12 and restarts the cursor at
            // day 8, employee 0.
            DateTime storedFrom, storedTo;
            // A single & evaluates both parses, so storedTo is always assigned. hasStoredRange is
            // true only when both stored dates were read.
            var hasStoredRange = TryDate(Setting("Zoho_HistoryFrom", ""), out storedFrom) & TryDate(Setting("Zoho_HistoryTo", ""), out storedTo);
            var newFrom = hasStoredRange && storedFrom < fromDate ? storedFrom : fromDate;
            var newTo = hasStoredRange && storedTo > toDate ? storedTo : toDate;
            // Nothing new: no setting is written and no line is logged.
            if (hasStoredRange && newFrom == storedFrom && newTo == storedTo)
            {
                return;
            }
            var cursor = Setting("Zoho_HistoryCursor", "");
            if (!hasStoredRange || newFrom < storedFrom)
            {
                cursor = newFrom.ToString("yyyy-MM-dd", Invariant) + "|0";
            }
            // Saved at once through SaveSettingNow, so CollectHistory later in the same cycle
            // already sees the range.
            SaveSettingNow("Zoho_HistoryFrom", newFrom.ToString("yyyy-MM-dd", Invariant));
            SaveSettingNow("Zoho_HistoryTo", newTo.ToString("yyyy-MM-dd", Invariant));
            SaveSettingNow("Zoho_HistoryCursor", cursor);
            _log("ZohoHistory", "Zoho keeps fetchLatestAttEntries to the last 10 hours; "
                + newFrom.ToString(ZohoDateFormat, Invariant) + " - " + newTo.ToString(ZohoDateFormat, Invariant)
                + " is read day by day with getAttendanceEntries over the next cycles.");
        }

        /// <summary>
        /// One small slice of the scheduled history read per cycle, so the live read keeps its budget. The cursor
        /// (date - employee index) records where the read continues.
        /// </summary>
        private void CollectHistory()
        {
            // Reads one bounded slice of the scheduled history per cycle, walking the days and,
            // within each day, the listed employees in order. A slice ends at the per-cycle call
            // cap, at today's remaining cap, at the time deadline, at a daily-limit answer, or at
            // the end of the range. The finally block always saves the cursor and today's call
            // count.
            DateTime from, to;
            // No stored range means no history work; both dates must parse.
            if (!TryDate(Setting("Zoho_HistoryFrom", ""), out from) || !TryDate(Setting("Zoho_HistoryTo", ""), out to))
            {
                return;
            }
            if (!WithinBudget("ZohoHistory"))
            {
                return;
            }
            // Without the employee list handler the history read cannot run, and it returns
            // silently.
            if (_listZohoEmployees == null)
            {
                return;
            }
            IList<KeyValuePair<string, string>> employees;
            try
            {
                employees = _listZohoEmployees();
            }
            catch (Exception ex)
            {
                _log("ZohoHistory", "History not read: the employee list failed. " + ex.Message);
                return;
            }
            // The list pairs Zoho ids (Key) with employee codes (Value); an empty list stops the
            // read before any call.
            if (employees == null || employees.Count == 0)
            {
                _log("ZohoHistory", "History not read: no employee has a Zoho ID (Employee master Customizable Field 1 / Zoho mapping).");
                return;
            }
            var day = from;
            var employeeIndex = 0;
            var cursor = Setting("Zoho_HistoryCursor", "").Split('|');
            DateTime cursorDate;
            // A cursor that cannot be parsed, or whose date lies before the range start, is
            // ignored, and the read restarts at the range start with employee 0.
            if (cursor.Length == 2 && TryDate(cursor[0], out cursorDate) && cursorDate >= from)
            {
                day = cursorDate;
                employeeIndex = ParseInt(cursor[1], 0);
            }
            // At least one call per cycle, whatever the setting says.
            var maxCalls = Math.Max(1, ParseInt(Setting("Zoho_HistoryMaxCallsPerCycle", "90"), 90));
            // Daily cap so the history backlog cannot consume today's Zoho quota; the counter resets with a date
            // key; 0 disables the cap.
            var maxCallsPerDay = Math.Max(0, ParseInt(Setting("Zoho_HistoryMaxCallsPerDay", "2000"), 2000));
            // Stored as "yyyy-MM-dd|count"; a date other than today restarts the counter at 0.
            var todayParts = Setting("Zoho_HistoryCallsToday", "").Split('|');
            var usedToday = todayParts.Length == 2 && todayParts[0] == DateTime.Today.ToString("yyyy-MM-dd", Invariant) ? ParseInt(todayParts[1], 0) : 0;
            if (maxCallsPerDay > 0 && usedToday >= maxCallsPerDay)
            {
                if (ZohoApiLimit.FirstNotice("ZohoHistory " + DateTime.Today.ToString("yyyy-MM-dd", Invariant)))
                {
                    _log("ZohoHistory", "History paused for today: " + usedToday + " getAttendanceEntries call(s) made, Zoho_HistoryMaxCallsPerDay = " + maxCallsPerDay + ". It continues tomorrow from " + Setting("Zoho_HistoryCursor", "") + " (date|employee).");
                }
                return;
            }
            if (maxCallsPerDay > 0)
            {
                // The slice is also capped by what is left of today: with 2000 calls per day and
                // 1950 already used, a per-cycle cap of 90 becomes 50.
                maxCalls = Math.Min(maxCalls, maxCallsPerDay - usedToday);
            }
            // Pause between calls in milliseconds; a negative value becomes 0.
            var delayMs = Math.Max(0, ParseInt(Setting("Zoho_HistoryDelayMs", "650"), 650));
            // The getAttendanceEntries URL can be overridden. Its API key is checked against the
            // throttle locks first, and a locked API skips the slice without a log line.
            var baseUrl = Setting("Zoho_AttendanceEntriesUrl", HistoryDefaultUrl());
            string historyLockReason;
            if (ZohoApiLimit.Locked(ZohoApiLimit.ApiKey(baseUrl), out historyLockReason))
            {
                return;
            }
            var calls = 0;
            var inserted = 0;
            var failed = 0;
            var dailyLimited = false;
            var startedAt = day;
            try
            {
                // The slice also ends at a wall-clock deadline of at least 10 seconds, counted
                // from here, so the pauses cannot stretch a cycle indefinitely.
                var maxSecondsPerCycle = Math.Max(10, ParseInt(Setting("Zoho_HistoryMaxSecondsPerCycle", "45"), 45));
                var deadline = DateTime.Now.AddSeconds(maxSecondsPerCycle);
                while (day <= to && calls < maxCalls && DateTime.Now < deadline)
                {
                    // Past the last employee, the cursor moves to the next day's first employee,
                    // and the loop condition then stops at the range end.
                    if (employeeIndex >= employees.Count)
                    {
                        day = day.AddDays(1);
                        employeeIndex = 0;
                        continue;
                    }
                    var employee = employees[employeeIndex];
                    // A pause between calls spreads the load on the Zoho quota.
                    if (calls > 0 && delayMs > 0)
                    {
                        System.Threading.Thread.Sleep(delayMs);
                    }
                    // Counted before the request, so failed calls still count against both caps.
                    calls += 1;
                    try
                    {
                        inserted += ReadHistoryDay(baseUrl, employee.Key, employee.Value, day);
                    }
                    catch (ZohoScopeException)
                    {
                        // A scope error leaves through Collect's handler; the finally block still
                        // saves the cursor at this employee.
                        throw;
                    }
                    catch (ZohoDailyLimitException)
                    {
                        // The rest continues after the pause.
                        dailyLimited = true;
                        // The index is not advanced, so the cursor keeps this employee and day,
                        // and they are read first after the pause.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Other failures are counted and the cursor moves on, so that employee-day
                        // is not read again; only the first five failures of a slice are logged.
                        failed += 1;
                        if (failed <= 5)
                        {
                            _log("ZohoHistory", "getAttendanceEntries failed for " + employee.Key + " on "
                                + day.ToString(ZohoDateFormat, Invariant) + ": " + ex.Message);
                        }
                    }
                    employeeIndex += 1;
                }
            }
            finally
            {
                // Today's count is written even when the slice stopped early.
                SaveSettingNow("Zoho_HistoryCallsToday", DateTime.Today.ToString("yyyy-MM-dd", Invariant) + "|" + (usedToday + calls).ToString(Invariant));
                // A slice that ended just after a day's last employee saves the next day as the
                // cursor instead of an index past the end.
                if (day <= to && employeeIndex >= employees.Count)
                {
                    day = day.AddDays(1);
                    employeeIndex = 0;
                }
                // Range done: all three settings are cleared, so CollectHistory returns early and
                // ScheduleHistory later starts a fresh range.
                if (day > to)
                {
                    SaveSettingNow("Zoho_HistoryFrom", "");
                    SaveSettingNow("Zoho_HistoryTo", "");
                    SaveSettingNow("Zoho_HistoryCursor", "");
                }
                else
                {
                    SaveSettingNow("Zoho_HistoryCursor", day.ToString("yyyy-MM-dd", Invariant) + "|" + employeeIndex.ToString(Invariant));
                }
                _log("ZohoHistory", "History " + startedAt.ToString(ZohoDateFormat, Invariant)
                    + (day > to ? " - " + to.ToString(ZohoDateFormat, Invariant) + " completed" : " - in progress, next " + day.ToString(ZohoDateFormat, Invariant) + " employee " + (employeeIndex + 1) + "/" + employees.Count)
                    + ": " + calls + " call(s), " + inserted + " punch(es) passed to raw data, " + failed + " failed"
                    + (dailyLimited ? ", stopped: Zoho daily API limit reached (read again after the pause)." : "."));
            }
        }

        /// <summary>
        /// Reads one employee's punches for one day through getAttendanceEntries and writes them to
        /// raw data under that day's own dates; returns the punches written. The date and
        /// dateFormat parameters use the WFH date format setting.
        /// </summary>
        private int ReadHistoryDay(string baseUrl, string zohoEmployeeId, string employeeCodeId, DateTime day)
        {
            // A base URL that already carries a query gets "&" instead of "?".
            var url = baseUrl + (baseUrl.Contains("?") ? "&" : "?")
                + "date=" + Uri.EscapeDataString(day.ToString(_wfhDateFormat, Invariant))
                + "&dateFormat=" + Uri.EscapeDataString(_wfhDateFormat)
                + "&empId=" + Uri.EscapeDataString(zohoEmployeeId);
            var json = JToken.Parse(SendWithRetry(url, "ATTENDANCE"));
            // The entries array may be nested; FindArray searches up to five object levels.
            var entries = FindArray(json, "entries", 0);
            if (entries == null)
            {
                var message = Str(json, "response", "message") ?? Str(json, "message") ?? Str(json, "response", "errors", "message");
                // A missing entries array is an error only when Zoho sent a message, the status is
                // not success, and the message is not a "no record" answer; otherwise the day
                // simply has no punches.
                if (!String.IsNullOrEmpty(message) && !IsZohoSuccess(json)
                    && message.IndexOf("no record", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new Exception(message);
                }
                return 0;
            }
            var inserted = 0;
            foreach (var entry in entries)
            {
                // Each entry can carry a check-in and a check-out. Each side is handled separately
                // and written with the in or out device code.
                inserted += HistoryPunch(zohoEmployeeId, employeeCodeId, "In", Str(entry, "checkIn"), Str(entry, "sourceOfPunchIn"), Str(entry, "checkIn_Location"), _inDeviceId);
                inserted += HistoryPunch(zohoEmployeeId, employeeCodeId, "Out", Str(entry, "checkOut"), Str(entry, "sourceOfPunchOut"), Str(entry, "checkOut_Location"), _outDeviceId);
            }
            return inserted;
        }

        /// <summary>
        /// Writes one history punch and its audit row, returning 1 when written. Blank text or "-"
        /// means no punch on that side. An unreadable time is logged and skipped, not thrown.
        /// </summary>
        private int HistoryPunch(string zohoEmployeeId, string employeeCodeId, string punchType, string text, string source, string location, string device)
        {
            if (String.IsNullOrWhiteSpace(text) || text.Trim() == "-")
            {
                return 0;
            }
            DateTime dateTime;
            if (!DateTime.TryParseExact(text.Trim(), HistoryPunchFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out dateTime))
            {
                // A different format is logged instead of dropped silently, so the day can be read by hand.
                _log("ZohoHistory", "Punch time not readable for " + zohoEmployeeId + ": '" + text + "'.");
                return 0;
            }
            // "regulari" matches both Regularization and Regularisation in the punch source text.
            var regularised = source != null && source.IndexOf("regulari", StringComparison.OrdinalIgnoreCase) >= 0;
            var punchDevice = PunchDevice(device, regularised);
            // Written straight through the raw data writer rather than InsertPunch, so a writer
            // exception goes up to CollectHistory and counts there as a failed call.
            _insertRawData(employeeCodeId, punchDevice, dateTime.ToString("MM/dd/yyyy", Invariant),
                dateTime.ToString("hh:mm tt", Invariant), punchDevice);
            // The time is re-rendered in LatestDateTimeFormat so SaveLatestAudit can parse it. Its
            // EntryId hashes employee, type and time, so a punch also read by
            // fetchLatestAttEntries gets the same id when the times match to the second.
            SaveLatestAudit(zohoEmployeeId, employeeCodeId, punchType, dateTime.ToString(LatestDateTimeFormat, Invariant),
                location == "-" ? null : location, regularised);
            return 1;
        }

        /// <summary>
        /// Builds the default history URL from the People API base. A base ending in "/api" but not
        /// "/people/api" has its "/api" replaced by "/people/api", and
        /// "/attendance/getAttendanceEntries" is then appended.
        /// </summary>
        private string HistoryDefaultUrl()
        {
            var source = _peopleApiUrl;
            // The attendance history method lives under ".../people/api".
            if (source.EndsWith("/api", StringComparison.OrdinalIgnoreCase) && !source.EndsWith("/people/api", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Substring(0, source.Length - 4) + "/people/api";
            }
            return source + "/attendance/getAttendanceEntries";
        }

        /// <summary>
        /// Depth-first search for a property holding an array, ignoring case in the name. It
        /// descends into nested objects and, for an array-valued property, into that array's first
        /// element. The depth cap of 4 limits the search to five object levels, and the first match
        /// in property order wins.
        /// </summary>
        private static JArray FindArray(JToken token, string name, int depth)
        {
            var obj = token as JObject;
            if (obj == null || depth > 4)
            {
                return null;
            }
            var direct = GetObjectValue(obj, name) as JArray;
            if (direct != null)
            {
                return direct;
            }
            foreach (var property in obj.Properties())
            {
                var child = property.Value as JObject;
                if (child == null && property.Value is JArray && ((JArray)property.Value).Count > 0)
                {
                    child = ((JArray)property.Value)[0] as JObject;
                }
                var nested = FindArray(child, name, depth + 1);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts only yyyy-MM-dd after trimming; null counts as blank and fails.
        /// </summary>
        private static bool TryDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd", Invariant, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Keeps a changed setting immediately in memory and, through the save action, in the database. A failed
        /// database save is logged.
        /// </summary>
        private void SaveSettingNow(string key, string value)
        {
            // Overridden in memory first, so later Setting reads in this process see the value
            // even when the save handler is missing or fails.
            ZohoConfigStore.Override(key, value);
            if (_saveSetting == null)
            {
                return;
            }
            try
            {
                _saveSetting(key, value);
            }
            catch (Exception ex)
            {
                _log("ZohoHistory", "Could not save " + key + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the last minutes of attendance through fetchLatestAttEntries and writes each
        /// punch, returning the number written. The read reaches at most Zoho_LatestMaxMinutes
        /// back, clamped to 5..600. An older from schedules its whole date range for the history
        /// read and is moved forward to fit.
        /// </summary>
        private int CollectLatest(DateTime now, DateTime from)
        {
            var latestLimit = Math.Max(5, Math.Min(600, ParseInt(Setting("Zoho_LatestMaxMinutes", "600"), 600)));
            // With the 600-minute limit, from 08:00 and now 20:00 give 721, which exceeds 600, so
            // from becomes 10:01. From 18:30 gives 91, within the limit.
            if ((now - from).TotalMinutes + 1 > latestLimit)
            {
                // fetchLatestAttEntries reaches 10 hours back only; the older days go to the history read.
                ScheduleHistory(from.Date, now.Date);
                from = now.AddMinutes(-(latestLimit - 1));
            }
            // Minutes are rounded up and one is added so the boundary minute is included: 10:01 to
            // 20:00 is 599 minutes, giving a duration of 600, and 18:30 to 20:00 gives 91.
            var duration = (int)Math.Ceiling((now - from).TotalMinutes) + 1;
            if (duration > latestLimit)
            {
                duration = latestLimit;
            }
            // Never asks for less than 5 minutes.
            if (duration < 5)
            {
                duration = 5;
            }
            var url = _peopleApiUrl + "/attendance/fetchLatestAttEntries?duration=" + duration
                + "&dateTimeFormat=" + Uri.EscapeDataString(LatestDateTimeFormat);
            _log("ZohoCollect", "Calling fetchLatestAttEntries from " + from.ToString("yyyy-MM-dd HH:mm:ss", Invariant)
                + " through " + now.ToString("yyyy-MM-dd HH:mm:ss", Invariant) + " (duration=" + duration + " minutes).");
            var body = SendWithRetry(url, "ATTENDANCE");
            var json = JObject.Parse(body);
            var response = json["response"];
            // A missing result, or a status that is present and not 0, throws with the whole body,
            // so the cycle counts the latest read as failed.
            if (response == null || response["result"] == null || (response["status"] != null && (int)response["status"] != 0))
            {
                throw new Exception("Zoho fetchLatestAttEntries failed (duration=" + duration + "): " + body);
            }
            var employees = response["result"] as JArray;
            // A success without an array is logged and counts as zero punches without failing the
            // cycle.
            if (employees == null)
            {
                _log("ZohoCollect", "fetchLatestAttEntries returned success but response.result was not an array. Response shape: "
                    + (response["result"] == null ? "missing" : response["result"].Type.ToString()) + ".");
                return 0;
            }
            var latestNewPunches = 0;
            foreach (var employee in employees)
            {
                try
                {
                    // A failing employee is counted and logged; punches it already wrote stay
                    // written.
                    latestNewPunches += ProcessLatestEmployee(employee);
                }
                catch (Exception ex)
                {
                    // Continue with the rest of the data: one unexpected shape in one employee must not stop
                    // the whole batch.
                    _failedPunches += 1;
                    _log("ZohoCollect", "CollectLatest(); employee " + (Str(employee, "employeeId") ?? Str(employee, "erecNo"))
                        + " failed, continuing with the rest. " + ex.Message);
                }
            }
            _log("ZohoCollect", "fetchLatestAttEntries returned " + employees.Count + " employee record(s); " + latestNewPunches + " punch(es) were passed to Renvelio raw-data insertion.");
            return latestNewPunches;
        }

        /// <summary>
        /// Resolves one employee of the latest answer and walks its entries, returning the punches
        /// written. A missing employee id is only logged, while a missing code counts as skipped
        /// and so holds the checkpoint.
        /// </summary>
        private int ProcessLatestEmployee(JToken employee)
        {
            var zohoEmployeeId = Str(employee, "employeeId") ?? Str(employee, "zoho_id") ?? Str(employee, "id");
            if (String.IsNullOrWhiteSpace(zohoEmployeeId))
            {
                _log("ZohoCollect", "CollectLatest(); Employee " + Str(employee, "erecNo") + " skipped - no employeeId.");
                return 0;
            }
            var employeeCodeId = ResolveEmployeeCodeId(zohoEmployeeId, GetEmployeeName(employee));
            if (String.IsNullOrWhiteSpace(employeeCodeId))
            {
                _skippedPunches += 1;
                _log("ZohoCollect", "CollectLatest(); No unique Employee_Code_Id match for Zoho employee "
                    + zohoEmployeeId + " (" + GetEmployeeName(employee).Trim() + "); raw punches were skipped.");
                return 0;
            }
            // Entries may be nested to any depth of objects and arrays; the walk starts with the
            // regularized flag off.
            return WalkLatestEntries(zohoEmployeeId, employeeCodeId, employee["entries"], false);
        }

        /// <summary>
        /// Recursive walk. An object with checkInTime or checkOutTime is one day's punch pair and
        /// is not searched further; other objects recurse into every property, and arrays into
        /// every item. Once set, the regularized flag stays set for the whole subtree.
        /// </summary>
        private int WalkLatestEntries(string zohoEmployeeId, string employeeCodeId, JToken token, bool regularised)
        {
            if (token == null)
            {
                return 0;
            }
            var inserted = 0;
            var obj = token as JObject;
            if (obj != null)
            {
                if (obj["checkInTime"] != null || obj["checkOutTime"] != null)
                {
                    // A day that passed through a regularization is stored under its own device code, so the raw data
                    // shows which rows are corrected ones.
                    inserted += InsertPunch(employeeCodeId, Str(obj, "checkInTime"), PunchDevice(_inDeviceId, regularised));
                    // A blank side returns 0 from InsertPunch. An unreadable side throws, which
                    // stops this employee in CollectLatest after the sides already written.
                    inserted += InsertPunch(employeeCodeId, Str(obj, "checkOutTime"), PunchDevice(_outDeviceId, regularised));
                    // Audit rows are saved after both raw inserts; a side the audit cannot parse
                    // is skipped silently.
                    SaveLatestAudit(zohoEmployeeId, employeeCodeId, "In", Str(obj, "checkInTime"), Str(obj, "checkInLocation"), regularised);
                    SaveLatestAudit(zohoEmployeeId, employeeCodeId, "Out", Str(obj, "checkOutTime"), Str(obj, "checkOutLocation"), regularised);
                    return inserted;
                }
                foreach (var property in obj.Properties())
                {
                    // A property whose name ends in "RegEntries" (any case) marks everything below
                    // it as regularized.
                    inserted += WalkLatestEntries(zohoEmployeeId, employeeCodeId, property.Value,
                        regularised || property.Name.EndsWith("RegEntries", StringComparison.OrdinalIgnoreCase));
                }
                return inserted;
            }
            var array = token as JArray;
            if (array != null)
            {
                foreach (var item in array)
                {
                    inserted += WalkLatestEntries(zohoEmployeeId, employeeCodeId, item, regularised);
                }
            }
            return inserted;
        }

        /// <summary>
        /// Saves an audit row for a punch from the latest or history read. Nothing happens without
        /// an audit handler, for blank text, or for text outside PunchFormats.
        /// </summary>
        private void SaveLatestAudit(string zohoEmployeeId, string employeeCodeId, string punchType, string punchText, string location, bool regularised)
        {
            if (_saveAudit == null || String.IsNullOrWhiteSpace(punchText))
            {
                return;
            }
            DateTime parsedTime;
            if (!DateTime.TryParseExact(punchText, PunchFormats, Invariant, DateTimeStyles.None, out parsedTime))
            {
                return;
            }
            // The id is a SHA-256 hash of "employee|type|yyyyMMddHHmmss" prefixed with "LAT-", so
            // reading the same punch again yields the same EntryId.
            var entryId = zohoEmployeeId + "|" + punchType + "|" + parsedTime.ToString("yyyyMMddHHmmss", Invariant);
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(entryId));
                entryId = "LAT-" + BitConverter.ToString(hash).Replace("-", "");
            }
            _saveAudit(new ZohoPunchAudit
            {
                EntryId = entryId,
                EmployeeId = zohoEmployeeId,
                EmployeeCodeId = employeeCodeId,
                PunchType = punchType,
                PunchTime = parsedTime,
                Source = regularised ? "Regularization" : null,
                Location = String.IsNullOrWhiteSpace(location) ? null : location.Trim()
            });
        }

        /// <summary>
        /// Parses one punch text and writes it as a raw record, returning 1 when written and 0 for
        /// blank text. Text outside PunchFormats throws FormatException, and a writer failure is
        /// logged and rethrown, so callers count the entry or employee as failed.
        /// </summary>
        private int InsertPunch(string employeeCodeId, string punchText, string deviceId)
        {
            if (String.IsNullOrWhiteSpace(punchText))
            {
                return 0;
            }
            DateTime parsedTime;
            if (!DateTime.TryParseExact(punchText, PunchFormats, Invariant, DateTimeStyles.None, out parsedTime))
            {
                throw new FormatException("Zoho punch cannot be parsed for employee " + employeeCodeId + ": " + punchText);
            }
            try
            {
                // Date as MM/dd/yyyy and time in 12-hour hh:mm tt form: a punch at 14:05:30 is
                // written as 02:05 PM, with the seconds dropped.
                _insertRawData(employeeCodeId, deviceId, parsedTime.ToString("MM/dd/yyyy", Invariant), parsedTime.ToString("hh:mm tt", Invariant), deviceId);
                return 1;
            }
            catch (Exception ex)
            {
                _log("ZohoCollect", "InsertPunch(); Employee " + employeeCodeId + " " + punchText + " Error : " + ex.Message);
                throw;
            }
        }

        /// <summary>Skip notice for a switched-off module, written once per distinct text.</summary>
        private bool ModuleReady(string module)
        {
            // CheckModule returns null when the module may be used, otherwise the reason text.
            var reason = ZohoConfigStore.CheckModule(module);
            if (reason == null)
            {
                return true;
            }
            // Locked because the notice set is static and shared by all instances; a reason text
            // already written is not logged again.
            lock (SkipNoticesWritten)
            {
                if (SkipNoticesWritten.Add(reason))
                {
                    _log("ZohoCollect", "Skipped: " + reason);
                }
            }
            return false;
        }

        /// <summary>
        /// Records an On Duty WFH day from one attendance entry whose status field equals the
        /// configured value (any case). It acts only for the OnDuty and RequestApi sources and only
        /// with a WFH handler. Entries without an employee id, a readable origin_day or an employee
        /// code are ignored.
        /// </summary>
        private void TrackOnDutyWfh(JToken entry)
        {
            if ((!_wfhOnDutySource && !_wfhRequestApiSource) || _saveWfhRequest == null)
            {
                return;
            }
            // A dotted setting such as "a.b" reads a nested field, since the split parts form the
            // path passed to Str.
            if (!String.Equals(Str(entry, _wfhOnDutyField.Split('.')), _wfhOnDutyValue, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var zohoEmployeeId = Str(entry, "employee", "id") ?? Str(entry, "employee", "zoho_id") ?? Str(entry, "employeeId");
            var originDay = Str(entry, "origin_day");
            DateTime day;
            // origin_day is accepted in the default format or the query format.
            if (String.IsNullOrWhiteSpace(zohoEmployeeId) || !DateTime.TryParseExact(originDay, new[] { ZohoDateFormat, _queryDateFormat }, Invariant, DateTimeStyles.None, out day))
            {
                return;
            }
            var employeeCodeId = ResolveEmployeeCodeId(zohoEmployeeId, GetEmployeeName(entry["employee"]));
            if (String.IsNullOrWhiteSpace(employeeCodeId))
            {
                return;
            }
            // One record per employee and day: the id is "OD-", the Zoho id, "-" and the day as
            // yyyyMMdd, so a day seen in several entries is kept once.
            var recordId = "OD-" + zohoEmployeeId + "-" + day.ToString("yyyyMMdd", Invariant);
            foreach (var existing in _onDutyWfh)
            {
                if (existing.RecordId == recordId)
                {
                    return;
                }
            }
            _onDutyWfh.Add(new ZohoWfhRequest
            {
                RecordId = recordId,
                EmployeeId = zohoEmployeeId,
                FromDate = day,
                ToDate = day,
                Reason = "On Duty - " + _wfhOnDutyValue,
                ApprovalStatus = "Approved"
            });
        }

        /// <summary>
        /// Saves and clears the buffered On Duty days. In the latest mode the entries read never
        /// ran, so nothing was buffered and the method logs that instead.
        /// </summary>
        private void SaveOnDutyWfh()
        {
            if (_useLatestApi)
            {
                _log("ZohoWfhSync", "Zoho_WFHSource=OnDuty needs Zoho_ApiMode=Entries; no WFH collected.");
                return;
            }
            foreach (var request in _onDutyWfh)
            {
                _saveWfhRequest(request);
            }
            _log("ZohoWfhSync", "On Duty WFH sync completed. Saved: " + _onDutyWfh.Count + ".");
            _onDutyWfh.Clear();
        }

        /// <summary>
        /// Chooses this cycle's WFH source and runs it: the request API, the buffered On Duty days,
        /// or the forms view. Scope errors, budget errors and other failures are handled here, so
        /// attendance is never affected.
        /// </summary>
        private void SyncWfhRequests(DateTime attendanceFrom, DateTime runStart)
        {
            if (_saveWfhRequest == null)
            {
                return;
            }
            var requestApiSource = _wfhRequestApiSource;
            // Form mode is configured, but the Forms module is not ready while the WFH request
            // module is: the request API takes over, and the switch is logged once per process.
            if (!_wfhOnDutySource && !_wfhRequestApiSource && ZohoConfigStore.CheckModule("WFH_FORM") != null
                && ZohoConfigStore.CheckModule("WFH_ONDUTY") == null)
            {
                // The WFH form view needs the Forms scope; the attendance WFH request API does the same job.
                requestApiSource = true;
                lock (SkipNoticesWritten)
                {
                    if (SkipNoticesWritten.Add("wfh-requestapi-fallback"))
                    {
                        _log("ZohoWfhSync", "WFH form needs scope ZOHOPEOPLE.forms.READ, which the refresh token does not have; "
                            + "WFH is read through the attendance WFH request API instead.");
                    }
                }
            }
            // On Duty and the request API both depend on the "WFH_ONDUTY" module; the form view
            // depends on "WFH_FORM".
            if (!ModuleReady((_wfhOnDutySource || requestApiSource) ? "WFH_ONDUTY" : "WFH_FORM"))
            {
                return;
            }
            // On Duty only saves days already buffered and makes no call, so the interval and
            // budget gates apply to the other two sources only.
            if (!_wfhOnDutySource)
            {
                if (!SyncDue("Zoho_WFHLastSync", "Zoho_WFHSyncIntervalMinutes", 30) || !WithinBudget("ZohoWfhSync"))
                {
                    return;
                }
            }
            try
            {
                if (requestApiSource)
                {
                    // CollectWfhRequestApi rethrows only budget errors, so after most failures the
                    // call returns and the last-sync time is still stored.
                    CollectWfhRequestApi(attendanceFrom, runStart);
                    MarkSynced("Zoho_WFHLastSync");
                    return;
                }
                if (_wfhOnDutySource)
                {
                    SaveOnDutyWfh();
                    return;
                }
                bool wfhFull;
                // The form read starts at the earlier of the attendance from and the look-back
                // start, and uses that as a modified-since filter.
                var lookback = LookbackFrom("Zoho_WFHFullSyncDone", _wfhLookbackDays, runStart, out wfhFull);
                var wfhFrom = attendanceFrom < lookback ? attendanceFrom : lookback;
                var viewName = ResolveWfhViewName();
                CollectWfhRequests(viewName, wfhFrom);
                if (wfhFull)
                {
                    MarkFullDone("Zoho_WFHFullSyncDone", runStart, "ZohoWfhSync");
                }
                MarkSynced("Zoho_WFHLastSync");
            }
            catch (ZohoScopeException scopeException)
            {
                LogScopeSkipped("ZohoWfhSync", scopeException);
            }
            catch (ZohoBudgetException)
            {
                // Today's Zoho API budget is used; the next day's first cycle continues.
            }
            catch (Exception ex)
            {
                _log("ZohoWfhSync", "WFH form sync failed; attendance collection will continue. " + ex);
            }
        }

        /// <summary>
        /// Reads WFH requests from the look-back start to today plus Zoho_WFHLookaheadDays, in
        /// 30-day windows of up to 50 pages each, and saves every record once. If the API fails
        /// before anything was saved, the buffered On Duty days are saved instead and the method
        /// returns early. A partial failure keeps what was saved but does not count as a full read.
        /// </summary>
        private void CollectWfhRequestApi(DateTime attendanceFrom, DateTime runStart)
        {
            bool wfhFull;
            var lookback = LookbackFrom("Zoho_WFHFullSyncDone", _wfhLookbackDays, runStart, out wfhFull);
            var from = attendanceFrom < lookback ? attendanceFrom : lookback;
            // Forward window for WFH entered ahead of time.
            var to = runStart.Date.AddDays(Math.Max(0, ParseInt(Setting("Zoho_WFHLookaheadDays", "30"), 30)));
            var read = 0;
            var saved = 0;
            var skipped = 0;
            // Records are deduplicated by their full compact JSON text, across pages and windows.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var url = "";
            string firstBody = null;
            string firstUrl = null;
            const int windowDays = 30; // Zoho caps the WFH request query window at 31 days
            try
            {
                // A 120-day range gives windows of days 1-30, 31-60, 61-90 and 91-120, the last
                // one cut at the range end.
                for (var windowFrom = from; windowFrom <= to; windowFrom = windowFrom.AddDays(windowDays))
                {
                    var windowTo = windowFrom.AddDays(windowDays - 1) < to ? windowFrom.AddDays(windowDays - 1) : to;
                    var startIndex = 0;
                    for (var page = 0; page < 50; page++)
                    {
                        // startIndex begins at 0 in each window and grows by the records read.
                        url = WfhRequestsUrl(windowFrom, windowTo, startIndex);
                        var body = SendWithRetry(url, "WFH_ONDUTY");
                        // The first answer of the read is kept for the diagnostic log when nothing
                        // was found.
                        if (firstBody == null)
                        {
                            firstBody = body;
                            firstUrl = url;
                        }
                        var json = JToken.Parse(body);
                        var records = FindWfhRecords(json, 0);
                        if (records == null)
                        {
                            var message = Str(json, "response", "message") ?? Str(json, "message") ?? "";
                            // A missing array ends this window when it is on a later page, when
                            // the message says "no record" or "no data", or when the status is
                            // success. Only a first page with no array and no such hint is a
                            // format error.
                            if (page != 0 || message.IndexOf("no record", StringComparison.OrdinalIgnoreCase) >= 0
                                || message.IndexOf("no data", StringComparison.OrdinalIgnoreCase) >= 0 || IsZohoSuccess(json))
                            {
                                break;
                            }
                            throw new FormatException("no array of WFH requests in the response: " + (body.Length > 500 ? body.Substring(0, 500) : body));
                        }
                        if (!_wfhFieldsLogged && records.Count > 0)
                        {
                            _wfhFieldsLogged = true;
                            // The first record's field names and a 600-character sample help map
                            // fields that Zoho names differently.
                            _log("ZohoWfhSync", "WFH requests fields: " + FieldNames(records[0]) + " | first record: " + Truncate(records[0].ToString(Newtonsoft.Json.Formatting.None), 600));
                        }
                        var uniqueInPage = 0;
                        foreach (var record in records)
                        {
                            read += 1;
                            var key = record.ToString(Newtonsoft.Json.Formatting.None);
                            if (!seen.Add(key))
                            {
                                continue;
                            }
                            uniqueInPage += 1;
                            if (SaveWfhRequestRecord(record))
                            {
                                saved += 1;
                            }
                            else
                            {
                                skipped += 1;
                            }
                        }
                        // A page made of requests already read means Zoho ignored the range paging: stop instead of looping.
                        if (uniqueInPage == 0 || records.Count == 0)
                        {
                            break;
                        }
                        startIndex += records.Count;
                    }
                }
            }
            catch (ZohoBudgetException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log("ZohoWfhSync", "WFH requests API " + url + " failed: " + ex.Message + " | Needs scope ZOHOPEOPLE.attendance.READ (or ALL)."
                    + (saved == 0 ? " Using the On Duty entries of the attendance API instead." : ""));
                // Nothing saved: the On Duty fallback replaces the read, and neither the full mark
                // nor the summary is written.
                if (saved == 0)
                {
                    SaveOnDutyFallback();
                    return;
                }
                // Partial read: what was saved stays, but the full look-back is not marked done,
                // so it runs again.
                wfhFull = false;
            }
            if (wfhFull)
            {
                MarkFullDone("Zoho_WFHFullSyncDone", runStart, "ZohoWfhSync");
            }
            _log("ZohoWfhSync", "WFH requests " + from.ToString(_wfhDateFormat, Invariant) + " - " + to.ToString(_wfhDateFormat, Invariant)
                + ": " + read + " record(s) read, " + saved + " saved, " + skipped + " skipped.");
            // If a successful read returns no records, the first URL and up to 1500 characters of
            // the answer are logged for checking the date format and permissions.
            if (read == 0 && firstBody != null)
            {
                _log("ZohoWfhSync", "WFH requests API returned no records. First call: " + firstUrl + " | Zoho answered: " + Truncate(firstBody, 1500)
                    + " | Check: WFH date format = the Zoho org date format, the token belongs to an admin, and WFH requests exist in Zoho for these dates.");
            }
            // Buffered On Duty days are dropped, because the request API was this cycle's source.
            _onDutyWfh.Clear();
        }

        /// <summary>
        /// Builds one page URL. {from} and {to} in Zoho_WFHRequestApiParams become the escaped
        /// window dates. sDate and eDate are added only when the extra parameters do not already
        /// name them, and startIndex only after the first page. With no extra parameters and
        /// startIndex 0, the query is just sDate and eDate.
        /// </summary>
        private string WfhRequestsUrl(DateTime windowFrom, DateTime windowTo, int startIndex)
        {
            var baseUrl = _wfhRequestApiUrl.TrimEnd('/');
            // A configured singular "/wfh/request" ending becomes "/wfh/requests".
            if (baseUrl.EndsWith("/wfh/request", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl += "s";
            }
            var from = Uri.EscapeDataString(windowFrom.ToString(_wfhDateFormat, Invariant));
            var to = Uri.EscapeDataString(windowTo.ToString(_wfhDateFormat, Invariant));
            var extra = _wfhRequestApiParams.Replace("{from}", from).Replace("{to}", to).TrimStart('?', '&');
            var query = new System.Text.StringBuilder();
            if (extra.IndexOf("sDate=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                query.Append("&sDate=").Append(from);
            }
            if (extra.IndexOf("eDate=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                query.Append("&eDate=").Append(to);
            }
            if (extra.Length > 0)
            {
                query.Append("&").Append(extra);
            }
            if (startIndex > 0)
            {
                query.Append("&startIndex=").Append(startIndex.ToString(Invariant));
            }
            return baseUrl + (baseUrl.Contains("?") ? "&" : "?") + query.ToString().TrimStart('&');
        }

        /// <summary>Stores one WFH request record of the requests API.</summary>
        private bool SaveWfhRequestRecord(JToken record)
        {
            // Each field is looked up under the configured name first, then under common
            // spellings.
            var employeeId = RecordField(record, _wfhEmployeeField, "employeeId", "empId", "EmployeeID", "Employee ID", "employee_id", "empID", "Employee");
            // Numeric statuses become words through WfhStatusText before the approval comparison
            // below.
            var status = WfhStatusText(RecordField(record, _wfhStatusField, "approvalStatus", "ApprovalStatus", "Approval Status", "status", "Status", "statusName"));
            var fromText = RecordField(record, _wfhFromField, "fromDate", "FromDate", "From Date", "sDate", "startDate", "from_date", "fromdate", "From", "date");
            // A request without an end date covers its start date only.
            var toText = RecordField(record, _wfhToField, "toDate", "ToDate", "To Date", "eDate", "endDate", "to_date", "todate", "To") ?? fromText;
            DateTime fromDate, toDate;
            // A blank employee or status, an unreadable date, or an end before the start skips the
            // record and returns false.
            if (String.IsNullOrWhiteSpace(employeeId) || String.IsNullOrWhiteSpace(status)
                || !TryParseWfhDate(fromText, out fromDate) || !TryParseWfhDate(toText, out toDate) || toDate < fromDate)
            {
                // Logged so a field or status Zoho uses but the mapping misses can be added.
                _log("ZohoWfhSync", "Skipped a WFH request with a missing or unreadable employee, status or date: " + Truncate(record.ToString(Newtonsoft.Json.Formatting.None), 300));
                return false;
            }
            // Without an id from Zoho, a synthetic "WFH-employee-yyyyMMdd-yyyyMMdd" id is used, so
            // the same request maps to the same id on every read.
            var recordId = RecordField(record, "recordId", "record_id", "requestId", "request_id", "wfhId", "id", "Id")
                ?? "WFH-" + employeeId + "-" + fromDate.ToString("yyyyMMdd", Invariant) + "-" + toDate.ToString("yyyyMMdd", Invariant);
            // Resolve now so the log shows whether Zoho's employee id has a unique Renvelio mapping.
            ResolveEmployeeCodeId(employeeId, RecordField(record, "employeeName", "EmployeeName", "Employee Name", "empName", "Full Name", "name"));
            _saveWfhRequest(new ZohoWfhRequest
            {
                RecordId = recordId,
                EmployeeId = employeeId,
                FromDate = fromDate,
                ToDate = toDate,
                Reason = RecordField(record, _wfhReasonField, "reason", "Reason", "comments", "Comments", "remarks", "description"),
                ApprovalStatus = String.Equals(status, _wfhApprovedValue, StringComparison.OrdinalIgnoreCase) ? "Approved" : status
            });
            return true;
        }

        /// <summary>
        /// A numeric approvalStatus is mapped to a word through Zoho_WFHStatusMap (default 1 Approved, 0 Pending,
        /// -1 Rejected, 2 Cancelled); text answers and unmapped numbers pass through untouched.
        /// </summary>
        private static string WfhStatusText(string status)
        {
            if (String.IsNullOrWhiteSpace(status))
            {
                return status;
            }
            status = status.Trim();
            int code;
            // Any non-integer text, such as "Approved", passes unchanged.
            if (!int.TryParse(status, System.Globalization.NumberStyles.Integer, Invariant, out code))
            {
                return status;
            }
            // With the default map, "-1" gives "Rejected" and "5" stays "5". Malformed pairs are
            // skipped, and the first matching key wins.
            foreach (var pair in Setting("Zoho_WFHStatusMap", "1=Approved,0=Pending,-1=Rejected,2=Cancelled").Split(','))
            {
                var parts = pair.Split('=');
                int key;
                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer, Invariant, out key) && key == code)
                {
                    return parts[1].Trim();
                }
            }
            return status;
        }

        /// <summary>
        /// Success means a status of "0" or "success" (any case) under response or at the top
        /// level; a numeric 0 converts to "0".
        /// </summary>
        private static bool IsZohoSuccess(JToken json)
        {
            var status = Str(json, "response", "status") ?? Str(json, "status");
            return status == "0" || String.Equals(status, "success", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Integer parse that returns the fallback for blank or non-numeric text.
        /// </summary>
        private static int ParseInt(string text, int fallback)
        {
            int value;
            return int.TryParse(text, System.Globalization.NumberStyles.Integer, Invariant, out value) ? value : fallback;
        }

        private static string Truncate(string text, int max)
        {
            return text != null && text.Length > max ? text.Substring(0, max) : text;
        }

        /// <summary>Used only when the WFH requests API itself failed: On Duty days taken from the entries.</summary>
        private void SaveOnDutyFallback()
        {
            if (_useLatestApi)
            {
                _log("ZohoWfhSync", "On Duty fallback needs the Entries API (set Attendance API = Entries, or run a back-fill); no WFH collected this cycle.");
                _onDutyWfh.Clear();
                return;
            }
            foreach (var request in _onDutyWfh)
            {
                _saveWfhRequest(request);
            }
            _log("ZohoWfhSync", "On Duty fallback: " + _onDutyWfh.Count + " WFH day(s) saved from the attendance entries (field " + _wfhOnDutyField + " = '" + _wfhOnDutyValue + "').");
            _onDutyWfh.Clear();
        }

        /// <summary>
        /// Finds the WFH record array: the first array, depth-first in property order, that holds
        /// at least one object, or else an empty array. Arrays holding only scalars are not
        /// accepted, and objects are searched up to five levels deep.
        /// </summary>
        private static JArray FindWfhRecords(JToken token, int depth)
        {
            var array = token as JArray;
            if (array != null)
            {
                foreach (var item in array)
                {
                    if (item.Type == JTokenType.Object)
                    {
                        return array;
                    }
                }
                return array.Count == 0 ? array : null;
            }
            var obj = token as JObject;
            if (obj == null || depth > 4)
            {
                return null;
            }
            foreach (var property in obj.Properties())
            {
                var found = FindWfhRecords(property.Value, depth + 1);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries the configured WFH format first, then a fixed list of common shapes. Any time part
        /// is dropped, so "yyyy-MM-dd HH:mm:ss" text yields midnight of that day.
        /// </summary>
        private bool TryParseWfhDate(string text, out DateTime date)
        {
            date = DateTime.MinValue;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var formats = new string[WfhApiDateFormats.Length + 1];
            formats[0] = _wfhDateFormat;
            Array.Copy(WfhApiDateFormats, 0, formats, 1, WfhApiDateFormats.Length);
            if (!DateTime.TryParseExact(text.Trim(), formats, Invariant, DateTimeStyles.None, out date))
            {
                return false;
            }
            date = date.Date;
            return true;
        }

        /// <summary>
        /// Fallback formats for WFH request dates, tried after the configured one.
        /// </summary>
        private static readonly string[] WfhApiDateFormats =
        {
            "yyyy-MM-dd", "dd-MMM-yyyy", "dd-MM-yyyy", "MM/dd/yyyy", "dd/MM/yyyy",
            "yyyy-MM-dd HH:mm:ss", "dd-MMM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm:ss"
        };

        /// <summary>
        /// Resolves the configured WFH form when no exact view is supplied. We first use Zoho's metadata API so
        /// the returned view name matches Zoho exactly, then fall back to the configured report/view string.
        /// </summary>
        private string ResolveWfhViewName()
        {
            // A configured view name skips the forms lookup and its API call.
            if (!string.IsNullOrWhiteSpace(_wfhViewName))
            {
                _log("ZohoWfhSync", "Using the configured WFH view '" + _wfhViewName + "'; the Zoho forms lookup is skipped.");
                return _wfhViewName;
            }

            var url = _peopleApiUrl + "/forms";
            var body = SendWithRetry(url, "FORMS");
            var result = ReadZohoArray(body, "result", "Fetch Forms API");
            string displayName;
            // FindWfhForm returns null unless exactly one form matches.
            var form = FindWfhForm(result, _wfhFormName, out displayName);
            if (form == null)
            {
                // The error lists every form as "displayName (formLinkName)", so the right name
                // can be configured.
                var formNames = new List<string>();
                foreach (var item in result)
                {
                    var formDisplayName = TokenText(GetObjectValue(item, "displayName"));
                    var formLinkName = TokenText(GetObjectValue(item, "formLinkName"));
                    formNames.Add(formDisplayName + " (" + formLinkName + ")");
                }
                throw new ConfigurationErrorsException("Could not uniquely find the WFH form in Zoho /forms. Set Zoho_WFHFormName to its displayName or formLinkName. Forms returned: " + string.Join(", ", formNames.ToArray()));
            }

            var viewDetails = GetObjectValue(form, "viewDetails");
            // The default view name is read from viewDetails under either spelling.
            var metadataView = TokenText(GetObjectValue(viewDetails, "view_Name"))
                ?? TokenText(GetObjectValue(viewDetails, "viewName"));
            var viewName = string.IsNullOrWhiteSpace(_wfhViewName) ? metadataView : _wfhViewName;
            if (string.IsNullOrWhiteSpace(viewName))
            {
                throw new ConfigurationErrorsException("The Zoho WFH form was found but its default view is missing. Set Zoho_WFHViewName to a valid view name.");
            }
            _log("ZohoWfhSync", "Zoho Forms API resolved WFH form '" + displayName
                + "' to view '" + viewName + "'. Fetching WFH records next.");
            return viewName;
        }

        /// <summary>
        /// Picks the one WFH form. With a configured name, that name must equal a form's
        /// displayName or formLinkName (any case). Without one, forms whose names contain "wfh" or
        /// "work from home" qualify. Zero or several matches return null.
        /// </summary>
        private static JToken FindWfhForm(JArray forms, string configuredFormName, out string displayName)
        {
            displayName = null;
            if (forms == null)
            {
                return null;
            }
            var matches = new List<JToken>();
            foreach (var item in forms)
            {
                var itemDisplayName = TokenText(GetObjectValue(item, "displayName"));
                var itemLinkName = TokenText(GetObjectValue(item, "formLinkName"));
                if (!string.IsNullOrWhiteSpace(configuredFormName))
                {
                    if (string.Equals(configuredFormName, itemDisplayName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(configuredFormName, itemLinkName, StringComparison.OrdinalIgnoreCase))
                    {
                        matches.Add(item);
                    }
                    continue;
                }

                var searchable = (itemDisplayName + " " + itemLinkName).ToLowerInvariant();
                if (searchable.Contains("wfh") || searchable.Contains("work from home"))
                {
                    matches.Add(item);
                }
            }
            if (matches.Count != 1)
            {
                return null;
            }
            var form = matches[0];
            displayName = TokenText(GetObjectValue(form, "displayName")) ?? TokenText(GetObjectValue(form, "formLinkName"));
            return form;
        }

        /// <summary>
        /// Zoho can report failures as a HTTP 200 carrying a status; report it here instead of failing later with
        /// an unrelated "array not found" message.
        /// </summary>
        private static JArray ReadZohoArray(string body, string arrayName, string apiName)
        {
            // A bare array is returned as is; otherwise the answer may sit under response or at
            // the top level.
            var token = JToken.Parse(body);
            var array = token as JArray;
            if (array != null)
            {
                return array;
            }
            var data = token["response"] ?? token;
            var status = TokenText(GetObjectValue(data, "status"));
            // A status other than blank, "0" or "success" throws with the body, so a failure
            // reported with HTTP 200 surfaces with its real reason.
            if (!string.IsNullOrWhiteSpace(status) && status != "0"
                && !string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException(apiName + " returned status " + status + ": " + body);
            }
            var result = GetObjectValue(data, arrayName) as JArray;
            if (result == null)
            {
                throw new FormatException(apiName + " returned no '" + arrayName + "' array: " + body);
            }
            return result;
        }

        /// <summary>
        /// Reads the WFH form view records modified since the given time, 200 per page via sIndex,
        /// and saves each valid one. Unlike the request API, dates here must match the configured
        /// format exactly.
        /// </summary>
        private void CollectWfhRequests(string viewName, DateTime modifiedSince)
        {
            // Zoho's modifiedtime filter takes milliseconds since 1970 UTC; the local time is
            // converted first.
            var modifiedMilliseconds = (long)(modifiedSince.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            var startIndex = 1;
            while (true)
            {
                var url = _peopleApiUrl + "/forms/" + Uri.EscapeDataString(viewName)
                    + "/records?sIndex=" + startIndex + "&rec_limit=200&modifiedtime=" + modifiedMilliseconds;
                var json = ReadZohoArray(SendWithRetry(url, "WFH_FORM"), "result", "Fetch WFH Form Records API");
                foreach (var record in json)
                {
                    var recordId = RecordField(record, "recordId", "recordId", "record_id");
                    var employeeId = RecordField(record, _wfhEmployeeField, "Employee ID", "EmployeeID");
                    var status = RecordField(record, _wfhStatusField, "Approval Status", "ApprovalStatus", "Status");
                    var fromText = RecordField(record, _wfhFromField, "From Date", "FromDate", "WFH From Date");
                    var toText = RecordField(record, _wfhToField, "To Date", "ToDate", "WFH To Date") ?? fromText;
                    DateTime fromDate;
                    DateTime toDate;
                    // A record needs an id, an employee, a status, and two readable dates with the
                    // end not before the start.
                    if (String.IsNullOrWhiteSpace(recordId) || String.IsNullOrWhiteSpace(employeeId)
                        || String.IsNullOrWhiteSpace(status) || !DateTime.TryParseExact(fromText, _wfhDateFormat, Invariant, DateTimeStyles.None, out fromDate)
                        || !DateTime.TryParseExact(toText, _wfhDateFormat, Invariant, DateTimeStyles.None, out toDate) || toDate < fromDate)
                    {
                        _log("ZohoWfhSync", "Skipped Zoho WFH record with missing or invalid configured fields: " + recordId);
                        continue;
                    }
                    var employeeNameText = RecordField(record, "Employee Name", "EmployeeName", "Full Name");
                    ResolveEmployeeCodeId(employeeId, employeeNameText);
                    _saveWfhRequest(new ZohoWfhRequest
                    {
                        RecordId = recordId,
                        EmployeeId = employeeId,
                        FromDate = fromDate,
                        ToDate = toDate,
                        Reason = RecordField(record, _wfhReasonField, "Reason", "Comments"),
                        ApprovalStatus = String.Equals(status, _wfhApprovedValue, StringComparison.OrdinalIgnoreCase) ? "Approved" : status
                    });
                }
                // A short page ends the read.
                if (json.Count < 200)
                {
                    break;
                }
                startIndex += json.Count;
            }
        }

        /// <summary>
        /// Receives each page of balance rows as compact JSON, together with the year range; while
        /// unset, balances are not read.
        /// </summary>
        public Action<string, DateTime, DateTime> SaveLeaveBalances { get; set; }
        /// <summary>
        /// Set to bypass the interval for one balance read.
        /// </summary>
        public bool ForceLeaveBalance { get; set; }

        /// <summary>
        /// Pulls the booked and balance leave report for the current calendar year and stages it. Runs on its own
        /// interval (Zoho_LeaveBalanceIntervalMinutes) unless forced.
        /// </summary>
        private void SyncLeaveBalances(DateTime runStart)
        {
            if (SaveLeaveBalances == null)
            {
                return;
            }
            // Only the text "false" switches the balance read off.
            if (string.Equals(Setting("Zoho_LeaveBalanceSync", "true"), "false", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // By default, balances are read at most every 360 minutes.
            if (!ForceLeaveBalance && !SyncDue("Zoho_LeaveBalanceLastSync", "Zoho_LeaveBalanceIntervalMinutes", 360))
            {
                return;
            }
            // Leave year = calendar year; 1 Jan – 31 Dec keeps the whole year in view.
            var yearFrom = new DateTime(runStart.Year, 1, 1);
            var yearTo = new DateTime(runStart.Year, 12, 31);
            var employees = 0;
            var rows = 0;
            var calls = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // The page size is fixed; with at most 200 calls, one read covers at most 6000
                // employees.
                const int pageSize = 30; // bookedAndBalance page size
                var startIndex = 0;
                while (calls < 200)
                {
                    var url = _peopleApiUrl + "/v2/leavetracker/reports/bookedAndBalance"
                        + "?from=" + yearFrom.ToString("yyyy-MM-dd", Invariant)
                        + "&to=" + yearTo.ToString("yyyy-MM-dd", Invariant)
                        + "&dateFormat=yyyy-MM-dd&unit=Day&startIndex=" + startIndex;
                    var body = SendWithRetry(url, "LEAVE");
                    var json = JObject.Parse(body);
                    calls++;
                    // Leave type names and units come from a separate leavetypes object keyed by
                    // type id.
                    var leaveTypes = json["leavetypes"] as JObject;
                    var report = json["report"] as JObject;
                    if (report == null || report.Count == 0)
                        break;
                    // Only records not seen before are processed, and a page that adds nothing new stops the loop.
                    var balanceRows = new JArray();
                    var addedThisPage = 0;
                    foreach (var empProp in report.Properties())
                    {
                        // Employees already seen on an earlier page are skipped and not counted as
                        // new.
                        if (!seen.Add(empProp.Name))
                            continue;
                        addedThisPage++;
                        var empObj = empProp.Value as JObject;
                        if (empObj == null)
                            continue;
                        var employee = empObj["employee"] as JObject;
                        var zohoId = employee != null ? TokenText(employee["id"]) : null;
                        var zohoName = employee != null ? TokenText(employee["name"]) : null;
                        // Without an id in the employee object, the report key itself serves as
                        // the Zoho id.
                        if (string.IsNullOrWhiteSpace(zohoId))
                            zohoId = empProp.Name;
                        var employeeCodeId = ResolveEmployeeCodeId(zohoId, zohoName ?? "");
                        employees++;
                        foreach (var typeProperty in empObj.Properties())
                        {
                            // "employee" and "totals" are not leave types.
                            if (typeProperty.Name == "employee" || typeProperty.Name == "totals")
                                continue;
                            var typeObj = typeProperty.Value as JObject;
                            if (typeObj == null)
                                continue;
                            var typeMeta = leaveTypes != null ? leaveTypes[typeProperty.Name] as JObject : null;
                            // One row per employee and leave type. The code is null when there is
                            // no unique match, and booked and balance are copied as Zoho sent
                            // them.
                            balanceRows.Add(new JObject(
                                new JProperty("e", zohoId),
                                new JProperty("c", string.IsNullOrWhiteSpace(employeeCodeId) ? null : employeeCodeId),
                                new JProperty("t", typeProperty.Name),
                                new JProperty("n", typeMeta != null ? TokenText(typeMeta["name"]) : null),
                                new JProperty("u", typeMeta != null ? TokenText(typeMeta["unit"]) : null),
                                new JProperty("k", typeObj["booked"]),
                                new JProperty("b", typeObj["balance"])));
                            rows++;
                        }
                    }
                    if (balanceRows.Count > 0)
                    {
                        // Each page is handed over separately, so a failure on a later page keeps
                        // earlier pages staged.
                        SaveLeaveBalances(balanceRows.ToString(Newtonsoft.Json.Formatting.None), yearFrom, yearTo);
                    }
                    // A page with fewer than 30 employees, or with no new one, is the last.
                    if (report.Count < pageSize || addedThisPage == 0)
                        break;
                    startIndex += pageSize;
                }
                // The interval restarts only after a complete read; a read that throws leaves it
                // due.
                MarkSynced("Zoho_LeaveBalanceLastSync");
                _log("ZohoLeaveBalance", "Zoho leave balances " + yearFrom.ToString("yyyy-MM-dd", Invariant)
                    + " - " + yearTo.ToString("yyyy-MM-dd", Invariant) + ": " + employees + " employee(s), "
                    + rows + " balance(s), " + calls + " call(s).");
            }
            catch (ZohoScopeException scopeEx)
            {
                LogScopeSkipped("ZohoLeaveBalance", scopeEx);
            }
            catch (ZohoBudgetException)
            {
                // Zoho API budget for today is used; balances are retried on the next leave sync.
            }
            catch (Exception ex)
            {
                _log("ZohoLeaveBalance", "Zoho leave balances were not read; retried on the next leave sync. " + ex.Message);
            }
        }

        /// <summary>
        /// One GET through the same token flow and to the same log, for inspecting endpoints. A relative url is
        /// resolved against the People API base.
        /// </summary>
        public string ProbeGet(string url, string module)
        {
            // A relative path is joined to the People API base with one slash, so "forms" and
            // "/forms" give the same URL.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                url = _peopleApiUrl + "/" + url.TrimStart('/');
            }
            return SendWithRetry(url, module);
        }

        /// <summary>
        /// Reads only the Zoho leave records and balances (Leave API plus balances), for an immediate catch-up. Returns a
        /// non-null text when it cannot run (nothing sent to Zoho), null when it ran.
        /// </summary>
        public string CollectLeaveOnly()
        {
            if (_saveLeaveRequest == null)
            {
                return "no leave save handler was supplied.";
            }
            // With managed modules the LEAVE module decides; otherwise Zoho_LeaveSyncEnabled must
            // be true.
            var skip = ZohoConfigStore.ModulesManaged ? ZohoConfigStore.CheckModule("LEAVE") : (_leaveSyncEnabled ? null : "Zoho_LeaveSyncEnabled is not true in App.config.");
            if (skip != null)
            {
                return skip;
            }
            var runStart = DateTime.Now;
            // The API path always reads the whole look-back plus look-ahead, ignores the interval,
            // and afterwards records the sync time and reads the balances. Its exceptions reach
            // the caller.
            if (_leaveApiSource)
            {
                _log("ZohoLeaveSync", "Leave API " + _leaveApiUrl + ", " + runStart.Date.AddDays(-_leaveLookbackDays).ToString("yyyy-MM-dd", Invariant) + " to " + runStart.Date.AddDays(_leaveLookaheadDays).ToString("yyyy-MM-dd", Invariant) + ".");
                CollectLeaveApiRecords(runStart.Date.AddDays(-_leaveLookbackDays), runStart.Date.AddDays(_leaveLookaheadDays));
                MarkLeaveApiSynced();
                SyncLeaveBalances(runStart);
            }
            else
            {
                // The form path reads records modified since the full look-back start.
                var viewName = ResolveFormViewName(_leaveFormName, _leaveViewName, "leave");
                CollectLeaveRequests(viewName, runStart.Date.AddDays(-_leaveLookbackDays));
            }
            return null;
        }

        /// <summary>
        /// Last successful Leave API sync. Read per cycle on purpose, so an immediate leave run is taken into
        /// account. Persisted across service restarts, and a stored time more than five minutes in the future is
        /// ignored so a clock step cannot disable the read indefinitely.
        /// </summary>
        private static DateTime LastLeaveApiSyncUtc()
        {
            DateTime stored;
            // The stored time wins only when it is newer than the in-memory one and at most five
            // minutes in the future.
            if (DateTime.TryParseExact(ZohoConfigStore.FromScreen("Zoho_LeaveApiLastSync") ?? "",
                "o", Invariant, DateTimeStyles.RoundtripKind, out stored))
            {
                stored = stored.ToUniversalTime();
                if (stored > _lastLeaveApiSyncUtc && stored <= DateTime.UtcNow.AddMinutes(5))
                {
                    return stored;
                }
            }
            return _lastLeaveApiSyncUtc;
        }

        private void MarkLeaveApiSynced()
        {
            // Kept in the static field and saved as round-trip UTC text.
            _lastLeaveApiSyncUtc = DateTime.UtcNow;
            SaveSettingNow("Zoho_LeaveApiLastSync", _lastLeaveApiSyncUtc.ToString("o", Invariant));
        }

        /// <summary>
        /// Runs the cycle's leave sync through the Leave API or the leave form view, gated by
        /// module and budget and, for the API, by the interval. Errors are logged here, so
        /// attendance is unaffected.
        /// </summary>
        private void SyncLeaveRequests(DateTime attendanceFrom, DateTime runStart)
        {
            if (_saveLeaveRequest == null)
            {
                return;
            }
            // With managed modules the LEAVE module decides, otherwise the configuration flag; no
            // call is made when it is off.
            if (ZohoConfigStore.ModulesManaged ? !ModuleReady("LEAVE") : !_leaveSyncEnabled)
            {
                return;
            }
            if (!WithinBudget("ZohoLeaveSync"))
            {
                return;
            }
            try
            {
                if (_leaveApiSource)
                {
                    // The Leave API window runs at most once every Zoho_LeaveSyncIntervalMinutes.
                    if (DateTime.UtcNow < LastLeaveApiSyncUtc().AddMinutes(_leaveSyncIntervalMinutes))
                    {
                        // With a 30-minute interval and a last sync at 10:00 UTC, every cycle is
                        // skipped until 10:30.
                        return;
                    }
                    bool fetchFull;
                    var from = LookbackFrom("Zoho_LeaveFullSyncDone", _leaveLookbackDays, runStart, out fetchFull);
                    // The API read ends _leaveLookaheadDays after today.
                    CollectLeaveApiRecords(from, runStart.Date.AddDays(_leaveLookaheadDays));
                    // A full look-back counts as done only when every window was read without a
                    // repeated page.
                    if (fetchFull && _leaveReadComplete)
                    {
                        MarkFullDone("Zoho_LeaveFullSyncDone", runStart, "ZohoLeaveSync");
                    }
                    // The sync time is saved after any read that did not throw, including one with
                    // some failed windows.
                    MarkLeaveApiSynced();
                    SyncLeaveBalances(runStart);
                    return;
                }
                bool leaveFull;
                var lookback = LookbackFrom("Zoho_LeaveFullSyncDone", _leaveLookbackDays, runStart, out leaveFull);
                // The form read filters on records modified since the earlier of the attendance
                // from and the look-back start.
                var leaveFrom = attendanceFrom < lookback ? attendanceFrom : lookback;
                var viewName = ResolveFormViewName(_leaveFormName, _leaveViewName, "leave");
                CollectLeaveRequests(viewName, leaveFrom);
                if (leaveFull)
                {
                    MarkFullDone("Zoho_LeaveFullSyncDone", runStart, "ZohoLeaveSync");
                }
            }
            catch (ZohoScopeException scopeException)
            {
                LogScopeSkipped("ZohoLeaveSync", scopeException);
            }
            catch (ZohoBudgetException)
            {
                // Today's Zoho API budget is used; the next day's first cycle continues.
            }
            catch (Exception ex)
            {
                _log("ZohoLeaveSync", "Leave form sync failed; attendance collection will continue. " + ex);
            }
        }

        /// <summary>
        /// Finds the default view of a named form; a configured view is returned without a call.
        /// Exactly one form must match the name by displayName or formLinkName (any case); none or
        /// several throw ConfigurationErrorsException.
        /// </summary>
        private string ResolveFormViewName(string formName, string configuredView, string label)
        {
            if (!string.IsNullOrWhiteSpace(configuredView))
            {
                return configuredView;
            }
            var body = SendWithRetry(_peopleApiUrl + "/forms", "FORMS");
            var forms = ReadZohoArray(body, "result", "Fetch Forms API");
            JToken found = null;
            foreach (var form in forms)
            {
                if (string.Equals(formName, TokenText(GetObjectValue(form, "displayName")), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(formName, TokenText(GetObjectValue(form, "formLinkName")), StringComparison.OrdinalIgnoreCase))
                {
                    if (found != null)
                    {
                        throw new ConfigurationErrorsException("More than one Zoho form matches '" + formName + "'. Set Zoho_LeaveViewName.");
                    }
                    found = form;
                }
            }
            if (found == null)
            {
                throw new ConfigurationErrorsException("Zoho " + label + " form '" + formName + "' was not found in /forms. Set Zoho_LeaveFormName to its displayName or formLinkName, or set Zoho_LeaveViewName.");
            }
            var details = GetObjectValue(found, "viewDetails");
            var view = TokenText(GetObjectValue(details, "view_Name")) ?? TokenText(GetObjectValue(details, "viewName"));
            if (string.IsNullOrWhiteSpace(view))
            {
                throw new ConfigurationErrorsException("The Zoho " + label + " form was found but has no default view. Set Zoho_LeaveViewName.");
            }
            return view;
        }

        /// <summary>
        /// Reads leave form records modified since the given time, 200 per page, and stages each
        /// valid one; skipped records are counted and logged by id.
        /// </summary>
        private void CollectLeaveRequests(string viewName, DateTime modifiedSince)
        {
            var modifiedMilliseconds = (long)(modifiedSince.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            var startIndex = 1;
            var staged = 0;
            var skipped = 0;
            while (true)
            {
                var url = _peopleApiUrl + "/forms/" + Uri.EscapeDataString(viewName)
                    + "/records?sIndex=" + startIndex + "&rec_limit=200&modifiedtime=" + modifiedMilliseconds;
                var json = ReadZohoArray(SendWithRetry(url, "LEAVE"), "result", "Fetch Leave Form Records API");
                foreach (var record in json)
                {
                    var recordId = RecordField(record, "recordId", "recordId", "record_id", "Zoho_ID");
                    var employeeId = RecordField(record, _leaveEmployeeField, "Employee ID", "EmployeeID", "Employee_ID");
                    var status = RecordField(record, _leaveStatusField, "Approval Status", "ApprovalStatus", "Status");
                    var fromText = RecordField(record, _leaveFromField, "From", "From Date", "FromDate");
                    var toText = RecordField(record, _leaveToField, "To", "To Date", "ToDate") ?? fromText;
                    DateTime fromDate;
                    DateTime toDate;
                    if (string.IsNullOrWhiteSpace(recordId) || string.IsNullOrWhiteSpace(employeeId)
                        || string.IsNullOrWhiteSpace(status)
                        || !DateTime.TryParseExact(fromText, _leaveDateFormat, Invariant, DateTimeStyles.None, out fromDate)
                        || !DateTime.TryParseExact(toText, _leaveDateFormat, Invariant, DateTimeStyles.None, out toDate) || toDate < fromDate)
                    {
                        skipped += 1;
                        _log("ZohoLeaveSync", "Skipped Zoho leave record with missing or invalid configured fields: " + recordId);
                        continue;
                    }
                    decimal daysTaken;
                    // Days taken is optional: unparsable text stores null instead of skipping the
                    // record.
                    var daysKnown = decimal.TryParse(RecordField(record, _leaveDaysField, "Days Taken", "Daystaken", "Days"), System.Globalization.NumberStyles.Number, Invariant, out daysTaken);
                    _saveLeaveRequest(new ZohoLeaveRequest
                    {
                        RecordId = recordId,
                        EmployeeId = employeeId,
                        EmployeeCodeId = ResolveEmployeeCodeId(employeeId, ""),
                        LeaveType = RecordField(record, _leaveTypeField, "Leave Type", "Leavetype", "LeaveType"),
                        FromDate = fromDate,
                        ToDate = toDate,
                        DaysTaken = daysKnown ? (decimal?)daysTaken : null,
                        Reason = RecordField(record, _leaveReasonField, "Reason for leave", "Reasonforleave", "Reason"),
                        ApprovalStatus = status
                    });
                    staged += 1;
                }
                if (json.Count < 200)
                {
                    break;
                }
                startIndex += json.Count;
            }
            _log("ZohoLeaveSync", "Leave form sync completed. Staged: " + staged + "; skipped: " + skipped + ".");
        }

        /// <summary>
        /// Zoho Leave API read, one date window after the other. A window that fails is logged without stopping
        /// the others; the read fails as a whole only when nothing could be staged.
        /// </summary>
        private void CollectLeaveApiRecords(DateTime from, DateTime to)
        {
            // Reset before reading, so an exception leaves the read marked incomplete.
            _leaveReadComplete = false;
            // Record ids already staged in this read: a leave spanning two windows is returned by
            // both and staged once.
            var staged = new HashSet<string>(StringComparer.Ordinal);
            // Every id Zoho returned, valid or not, for the snapshot published at the end.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            var skipped = 0;
            var calls = 0;
            var pageRepeated = false;
            var failedWindows = new List<string>();
            // A 100-day range with 31-day windows gives four windows, the last holding 7 days.
            for (var windowFrom = from.Date; windowFrom <= to.Date; windowFrom = windowFrom.AddDays(_leaveApiWindowDays))
            {
                var last = windowFrom.AddDays(_leaveApiWindowDays - 1) < to.Date ? windowFrom.AddDays(_leaveApiWindowDays - 1) : to.Date;
                // Paging (limit + startIndex) for a Zoho plan that caps records per response.
                try
                {
                    // The start index is configurable and restarts for every window.
                    var startIndex = _leaveApiStartIndex;
                    var idsInWindow = new HashSet<string>(StringComparer.Ordinal);
                    while (true)
                    {
                        var url = LeaveApiUrl(windowFrom, last, startIndex);
                        var body = SendWithRetry(url, "LEAVE");
                        calls += 1;
                        var records = ReadLeaveApiRecords(body);
                        // Ids new to this window on this page; a full page with none means the
                        // endpoint repeats itself.
                        var newIdsThisPage = 0;
                        foreach (var record in records)
                        {
                            var recordId = LeaveText(record, "Zoho.ID", "ZohoID", "id");
                            if (recordId != null)
                            {
                                seenIds.Add(recordId.Trim());
                                if (idsInWindow.Add(recordId.Trim()))
                                    newIdsThisPage += 1;
                            }
                            // A record without an id, an employee or a readable from date, or with
                            // its end before its start, is skipped and logged.
                            var request = ParseLeaveApiRecord(record, _leaveApiDateFormat);
                            if (request == null)
                            {
                                skipped += 1;
                                _log("ZohoLeaveSync", "Skipped Zoho leave record with a missing id, employee or date: " + Trim(record.ToString(Newtonsoft.Json.Formatting.None), 300));
                                continue;
                            }
                            if (!staged.Add(request.RecordId))
                            {
                                continue;
                            }
                            // The employee code is resolved here from the id and the Employee name
                            // text.
                            request.EmployeeCodeId = ResolveEmployeeCodeId(request.EmployeeId, request.EmployeeName ?? "");
                            _saveLeaveRequest(request);
                        }
                        // With paging off, or with a page shorter than the page size, the window
                        // is done.
                        if (_leaveApiPageSize == 0 || records.Count < _leaveApiPageSize)
                        {
                            break;
                        }
                        if (newIdsThisPage == 0)
                        {
                            // A full page brought no new records: the endpoint returns the same lines on every page,
                            // so a startIndex offset would loop forever.
                            pageRepeated = true;
                            break;
                        }
                        startIndex += records.Count;
                    }
                }
                catch (ZohoScopeException)
                {
                    throw; // the missing scope reads the same in every window; the caller logs it once and backs off
                }
                catch (ZohoBudgetException)
                {
                    throw; // today's Zoho API budget is used; the windows read again tomorrow
                }
                catch (Exception windowEx)
                {
                    // One failed window is logged and the rest still read; the next cycle reads it once more.
                    failedWindows.Add(windowFrom.ToString("yyyy-MM-dd", Invariant) + " - " + last.ToString("yyyy-MM-dd", Invariant) + ": " + windowEx.Message);
                }
            }
            _log("ZohoLeaveSync", "Leave API sync " + from.ToString("yyyy-MM-dd", Invariant) + " to " + to.ToString("yyyy-MM-dd", Invariant)
                + ": " + calls + " call(s), " + staged.Count + " leave record(s) staged, " + skipped + " skipped."
                + (failedWindows.Count > 0 ? " Failed: " + string.Join(" | ", failedWindows.ToArray()) : ""));
            // The whole read fails only when some window failed and nothing was staged; a partial
            // success returns normally and logs the failed windows.
            if (failedWindows.Count > 0 && staged.Count == 0)
            {
                throw new Exception("Leave API sync failed for every window: " + string.Join(" | ", failedWindows.ToArray()));
            }
            // Only a complete read (no failed window, no repeated page) is published as the snapshot of Zoho's ids.
            _leaveReadComplete = failedWindows.Count == 0 && !pageRepeated;
            // The id snapshot is published only for a complete read that saw at least one id and
            // used no extra query parameters.
            if (failedWindows.Count == 0 && !pageRepeated && seenIds.Count > 0 && _leaveApiParams.Length == 0)
            {
                ZohoLeaveApiSnapshot.Publish(from.Date, to.Date, seenIds);
            }
        }

        /// <summary>
        /// Builds one Leave API URL: from, to and dateFormat in the Leave API format, then the
        /// extra parameters, then startIndex and limit when paging is on. A base that already holds
        /// a query gets "&amp;" instead of "?".
        /// </summary>
        private string LeaveApiUrl(DateTime from, DateTime to, int startIndex)
        {
            var query = "from=" + Uri.EscapeDataString(from.ToString(_leaveApiDateFormat, Invariant))
                + "&to=" + Uri.EscapeDataString(to.ToString(_leaveApiDateFormat, Invariant))
                + "&dateFormat=" + Uri.EscapeDataString(_leaveApiDateFormat);
            if (_leaveApiParams.Length > 0)
            {
                query += "&" + _leaveApiParams;
            }
            if (_leaveApiPageSize > 0)
            {
                query += "&startIndex=" + startIndex + "&limit=" + _leaveApiPageSize;
            }
            return _leaveApiUrl + (_leaveApiUrl.Contains("?") ? "&" : "?") + query;
        }

        /// <summary>
        /// Extracts the leave records from an answer. They may sit under records, response.records,
        /// response.result or data, either as an object keyed by record id or as an array, and
        /// non-object items are dropped. An answer without such data returns an empty list for a
        /// "no record" or "no data" message, or when it has no errors, response or status key at
        /// all; otherwise it throws FormatException.
        /// </summary>
        public static List<JObject> ReadLeaveApiRecords(string body)
        {
            var records = new List<JObject>();
            var root = JObject.Parse(body);
            var data = root["records"] ?? (root["response"] == null ? null : root["response"]["records"] ?? root["response"]["result"]) ?? root["data"];
            var obj = data as JObject;
            if (obj != null)
            {
                foreach (var property in obj.Properties())
                {
                    var child = property.Value as JObject;
                    if (child != null)
                    {
                        // In the keyed form, the key becomes the record's Zoho.ID when the record
                        // lacks one, so ParseLeaveApiRecord finds an id.
                        if (child["Zoho.ID"] == null)
                        {
                            child["Zoho.ID"] = property.Name;
                        }
                        records.Add(child);
                    }
                }
                return records;
            }
            var array = data as JArray;
            if (array != null)
            {
                foreach (var item in array)
                {
                    var child = item as JObject;
                    if (child != null)
                    {
                        records.Add(child);
                    }
                }
                return records;
            }
            var message = Str(root, "message") ?? Str(root, "response", "message") ?? Str(root, "errors", "message") ?? (root["errors"] == null ? "" : root["errors"].ToString(Newtonsoft.Json.Formatting.None));
            // A successful empty lookup (no records / no data) is zero records, not a malformed response; a
            // genuine Zoho error still raises.
            if (message.IndexOf("no record", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("no data", StringComparison.OrdinalIgnoreCase) >= 0
                || (root["errors"] == null && root["response"] == null && root["status"] == null))
            {
                return records;
            }
            throw new FormatException("Zoho Leave API response was unsuccessful or malformed: " + Trim(body, 500));
        }

        /// <summary>
        /// Turns one Leave API record into a leave request. Returns null when the id, the employee
        /// or a readable from date is missing, or when the end lies before the start. A missing or
        /// unreadable to date means a one-day leave.
        /// </summary>
        public static ZohoLeaveRequest ParseLeaveApiRecord(JObject record, string dateFormat)
        {
            var recordId = LeaveText(record, "Zoho.ID", "ZohoID", "id");
            var employeeId = LeaveText(record, "EmployeeId", "Employee ID", "EmployeeID", "empId");
            DateTime fromDate;
            if (String.IsNullOrWhiteSpace(recordId) || String.IsNullOrWhiteSpace(employeeId)
                || !TryLeaveDate(LeaveText(record, "From", "FromDate", "from"), dateFormat, out fromDate))
            {
                return null;
            }
            DateTime toDate;
            if (!TryLeaveDate(LeaveText(record, "To", "ToDate", "to"), dateFormat, out toDate))
            {
                toDate = fromDate;
            }
            if (toDate < fromDate)
            {
                return null;
            }
            var total = 0m;
            var anyDay = false;
            var firstCount = 1m;
            var lastCount = 1m;
            var firstSession = 0;
            var lastSession = 0;
            // Days, when present, is an object keyed by date. Each day within the range with a
            // readable LeaveCount adds to the total, and the first and last days supply the
            // half-day sessions.
            var daysToken = record["Days"] as JObject;
            if (daysToken != null)
            {
                foreach (var property in daysToken.Properties())
                {
                    DateTime day;
                    decimal count;
                    if (!TryLeaveDate(property.Name, dateFormat, out day) || day < fromDate || day > toDate)
                    {
                        continue;
                    }
                    if (!decimal.TryParse(LeaveText(property.Value as JObject, "LeaveCount", "leaveCount", "count"), System.Globalization.NumberStyles.Number, Invariant, out count))
                    {
                        continue;
                    }
                    int session;
                    int.TryParse(LeaveText(property.Value as JObject, "Session", "session"), System.Globalization.NumberStyles.Integer, Invariant, out session);
                    anyDay = true;
                    total += count;
                    if (day == fromDate)
                    {
                        firstCount = count;
                        firstSession = session;
                    }
                    if (day == toDate)
                    {
                        lastCount = count;
                        lastSession = session;
                    }
                }
            }
            // A first day with a count between 0 and 1 and session 2 starts in the second half. A
            // last day with such a count and any other session ends in the first half. Three days
            // whose first day is 0.5 in session 2 give "Second half" to "Second half". Without
            // Days, both ends are full days.
            var sessionFrom = firstCount > 0 && firstCount < 1 && firstSession == 2 ? "Second half" : "First half";
            var sessionTo = lastCount > 0 && lastCount < 1 && lastSession != 2 ? "First half" : "Second half";
            // A single half day starts and ends in the same half.
            if (fromDate == toDate && firstCount > 0 && firstCount < 1)
            {
                sessionTo = sessionFrom;
            }
            return new ZohoLeaveRequest
            {
                RecordId = recordId.Trim(),
                EmployeeId = employeeId.Trim(),
                EmployeeName = LeaveText(record, "Employee", "EmployeeName"),
                LeaveType = LeaveText(record, "Leavetype", "LeaveType", "Leave Type"),
                ZohoLeaveTypeId = LeaveText(record, "Leavetype.ID", "LeavetypeID") ?? "",
                ZohoType = LeaveText(record, "Type") ?? "",
                Unit = LeaveText(record, "Unit") ?? "Days",
                FromDate = fromDate,
                ToDate = toDate,
                DaysTaken = anyDay ? (decimal?)total : null,
                Reason = LeaveText(record, "Reason", "ReasonForLeave", "Reason for leave"),
                ApprovalStatus = LeaveText(record, "ApprovalStatus", "Approval Status", "Status") ?? "",
                SessionFrom = sessionFrom,
                SessionTo = sessionTo,
                DayDetails = daysToken == null ? null : daysToken.ToString(Newtonsoft.Json.Formatting.None),
                DateOfRequest = TryLeaveDate(LeaveText(record, "DateOfRequest"), dateFormat, out var applied) ? (DateTime?)applied : null
            };
        }

        /// <summary>
        /// Returns the first non-blank scalar value among the names, trimmed, with names matched
        /// ignoring case. Object and array values are skipped, so an Employee given as an object
        /// yields null here.
        /// </summary>
        private static string LeaveText(JObject record, params string[] names)
        {
            if (record == null)
            {
                return null;
            }
            foreach (var name in names)
            {
                var token = GetObjectValue(record, name);
                if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Object || token.Type == JTokenType.Array)
                {
                    continue;
                }
                var text = Convert.ToString(((JValue)token).Value, Invariant);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Tries the configured format first, then the fixed list below; blank text fails.
        /// </summary>
        private static bool TryLeaveDate(string text, string dateFormat, out DateTime date)
        {
            date = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return DateTime.TryParseExact(text.Trim(), dateFormat, Invariant, DateTimeStyles.None, out date)
                || DateTime.TryParseExact(text.Trim(), LeaveDateFormats, Invariant, DateTimeStyles.None, out date);
        }

        private static readonly string[] LeaveDateFormats = { "yyyy-MM-dd", "dd-MMM-yyyy", "dd-MM-yyyy", "dd/MM/yyyy", "MM/dd/yyyy" };

        /// <summary>
        /// Null-safe cut to at most max characters.
        /// </summary>
        private static string Trim(string text, int max)
        {
            text = text ?? "";
            return text.Length > max ? text.Substring(0, max) : text;
        }

        /// <summary>
        /// Fetches the attendance regularization records via the Zoho People API and stages the resolution times
        /// per day. Each call covers up to 30 days.
        /// </summary>
        private void SyncRegularizations(DateTime runStart, DateTime to)
        {
            if (_saveRegularization == null)
            {
                return;
            }
            // Runs at most every Zoho_RegSyncIntervalMinutes (30 by default) and only within the
            // non-live API budget.
            if (!SyncDue("Zoho_RegLastSync", "Zoho_RegSyncIntervalMinutes", 30) || !WithinBudget("ZohoRegularization"))
            {
                return;
            }
            // Reset for this sync; CollectRegularizations adds to them across all windows.
            _regRecords = 0;
            _regDays = 0;
            _regSkipped = 0;
            var failedWindows = new List<string>();
            bool regFull;
            // A full look-back runs once a day; otherwise only the recent days are read.
            var lookbackFrom = LookbackFrom("Zoho_RegFullSyncDone", _regularizationLookbackDays, runStart, out regFull);
            // A 90-day look-back gives windows starting 90, 60 and 30 days back, each 30 days
            // long, and a last window holding only today.
            for (var windowFrom = lookbackFrom; windowFrom <= to; windowFrom = windowFrom.AddDays(30)) // Zoho allows a max 31-day range
            {
                var windowTo = windowFrom.AddDays(29) < to ? windowFrom.AddDays(29) : to;
                try
                {
                    CollectRegularizations(windowFrom, windowTo);
                }
                catch (ZohoScopeException scopeEx)
                {
                    // Missing OAuth scope: reads identically in every window, so log once and back off.
                    LogScopeSkipped("ZohoRegularization", scopeEx);
                    // Returns without the summary or the last-sync time, so the next due cycle
                    // tries again.
                    return;
                }
                catch (ZohoBudgetException)
                {
                    return; // today's Zoho API budget is used; the windows read again tomorrow
                }
                catch (Exception ex)
                {
                    // A failed window is noted, and the next window still runs.
                    failedWindows.Add(windowFrom.ToString(ZohoDateFormat, Invariant) + " - " + windowTo.ToString(ZohoDateFormat, Invariant) + ": " + ex.Message);
                }
            }
            // The interval restarts only when every window succeeded; otherwise the next cycle
            // reads them all again.
            if (failedWindows.Count == 0)
            {
                MarkSynced("Zoho_RegLastSync");
            }
            _log("ZohoRegularization", (regFull ? "Regularization sync (full look-back) " : "Regularization sync (recent days) ")
                + lookbackFrom.ToString(ZohoDateFormat, Invariant) + " - " + to.ToString(ZohoDateFormat, Invariant) + ": "
                + _regRecords + " request(s) from Zoho, " + _regDays + " day(s) saved, " + _regSkipped + " skipped."
                + (failedWindows.Count > 0 ? " Failed: " + string.Join(" | ", failedWindows.ToArray()) : ""));
            if (regFull && failedWindows.Count == 0)
            {
                MarkFullDone("Zoho_RegFullSyncDone", runStart, "ZohoRegularization");
            }
        }

        /// <summary>
        /// Reads one date range of regularization requests page by page, with a 1-based startIndex,
        /// and saves one status per detail day; a short page ends the read.
        /// </summary>
        private void CollectRegularizations(DateTime from, DateTime to)
        {
            var startIndex = 1;
            while (true)
            {
                var url = _peopleApiUrl + "/attendance/getRegularizationRecords?fromdate="
                    + Uri.EscapeDataString(from.ToString(ZohoDateFormat, Invariant)) + "&todate="
                    + Uri.EscapeDataString(to.ToString(ZohoDateFormat, Invariant)) + "&dateFormat="
                    + Uri.EscapeDataString(ZohoDateFormat) + "&startIndex=" + startIndex;
                var body = SendWithRetry(url, "ATTENDANCE");
                var root = JObject.Parse(body);
                // Data may sit under response or at the top level, as result or as data.
                var response = root["response"] ?? root;
                var data = response["result"] as JArray ?? response["data"] as JArray ?? root["data"] as JArray;
                var status = Str(response, "status");
                if (data == null)
                {
                    var message = Str(response, "message") ?? Str(root, "message") ?? "";
                    // An empty answer is recognized by a "no record" or "no data" message, or by
                    // status "0" without a result; anything else without data is a format error
                    // for this window.
                    if (message.IndexOf("no record", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("no data", StringComparison.OrdinalIgnoreCase) >= 0
                        || (status == "0" && response["result"] == null))
                    {
                        break;
                    }
                    throw new FormatException("Zoho regularization response was unsuccessful or malformed: " + (body.Length > 500 ? body.Substring(0, 500) : body));
                }
                if (!_regFieldsLogged && data.Count > 0)
                {
                    _regFieldsLogged = true;
                    // The field names of the first record and of its first detail are logged once
                    // per instance, for mapping.
                    var detailsSample = RegDetails(data[0]);
                    _log("ZohoRegularization", "Regularization fields - record: " + FieldNames(data[0])
                        + " | detail: " + (detailsSample != null && detailsSample.Count > 0 ? FieldNames(detailsSample[0]) : "(none)"));
                }
                foreach (var record in data)
                {
                    _regRecords += 1;
                    var employeeId = RecordField(record, "employeeId", "empId", "employee_id", "EmployeeID", "erecno", "employeeErecno");
                    var recordId = RecordField(record, "recordId", "id", "regId", "requestId", "record_id");
                    var details = RegDetails(record);
                    // Records missing an employee, an id or any detail list are counted as
                    // skipped.
                    if (string.IsNullOrEmpty(employeeId) || string.IsNullOrEmpty(recordId) || details == null)
                    {
                        _regSkipped += 1;
                        _log("ZohoRegularization", "Skipped Zoho regularization record with missing employee, ID, or details. Fields: " + FieldNames(record));
                        continue;
                    }
                    foreach (var detail in details)
                    {
                        // The detail's own status wins over the record's.
                        var approvalStatus = RecordField(detail, "indApprovalStatus", "approvalStatus", "status") ?? RecordField(record, "approvalStatus", "status");
                        var dateText = RecordField(detail, "date", "regDate", "attendanceDate", "fromDate", "Date");
                        // Without a day to anchor to, only full date or date-time text, or epoch
                        // milliseconds, can give the date.
                        var day = RegTime(dateText, null);
                        if (day == null || String.IsNullOrWhiteSpace(approvalStatus))
                        {
                            _regSkipped += 1;
                            _log("ZohoRegularization", "Skipped Zoho regularization detail with an unreadable date '" + dateText + "' or missing status, record " + recordId + ". Fields: " + FieldNames(detail));
                            continue;
                        }
                        var date = day.Value.Date;
                        var detailRaw = detail.ToString(Newtonsoft.Json.Formatting.None);
                        _regDays += 1;
                        var request = new ZohoRegularizationStatus
                        {
                            DetailId = RecordField(detail, "regDetailsId", "detailId", "id") ?? recordId + ":" + date.ToString("yyyyMMdd", Invariant),
                            RecordId = recordId,
                            EmployeeId = employeeId,
                            Date = date,
                            // The resolution comes as newCheckInTime / newCheckOutTime / newTotalHours; the other
                            // names are fallbacks for differently named fields.
                            ApprovalStatus = approvalStatus,
                            EmployeeName = RecordField(record, "employeeName", "empName", "employee_name", "name", "Employee"),
                            CheckIn = RegTime(RecordField(detail, "newCheckInTime", "checkInTime", "fromTime", "fromtime", "checkIn", "inTime", "firstIn", "newCheckIn"), date),
                            CheckOut = RegTime(RecordField(detail, "newCheckOutTime", "checkOutTime", "toTime", "totime", "checkOut", "outTime", "lastOut", "newCheckOut"), date),
                            Hours = RegHours(RecordField(detail, "newTotalHours", "hours", "totalHours", "workedHours", "duration", "totalHrs")),
                            Reason = RecordField(detail, "reason", "regReason", "description", "comments", "remarks") ?? RecordField(record, "reason", "regReason", "description", "comments", "remarks"),
                            RecordStatus = Str(record, "approvalStatus"),
                            AppliedOn = RegTime(RecordField(record, "addedTime", "appliedTime", "appliedOn", "createdTime", "addedOn", "requestedTime"), null),
                            ApprovedBy = RecordField(record, "approvedBy", "approver", "approverName", "actionBy") ?? RecordField(detail, "approvedBy", "approver", "approverName", "actionBy"),
                            RawData = detailRaw.Length > 4000 ? detailRaw.Substring(0, 4000) : detailRaw
                        };
                        // A late-night resolution can run past midnight into the next day; keep that time with the day.
                        if (request.CheckIn != null && request.CheckOut != null && request.CheckOut.Value <= request.CheckIn.Value && request.CheckOut.Value.Date == date)
                        {
                            // A check-in at 22:00 and a check-out at 02:00 on the same date move
                            // the check-out to 02:00 of the next day.
                            request.CheckOut = request.CheckOut.Value.AddDays(1);
                        }
                        _saveRegularization(request);
                    }
                }
                // A page of fewer than 200 records is the last.
                if (data.Count < 200)
                {
                    break;
                }
                startIndex += data.Count;
            }
        }

        /// <summary>
        /// The hours of a regularization day as "HH:mm". A number is taken as seconds and becomes hours and
        /// minutes; an already formatted text passes through.
        /// </summary>
        private static string RegHours(string value)
        {
            // "30600" gives "08:30" and "90000" gives "25:00"; "0" gives null, and negative
            // numbers or text such as "08:30" pass through trimmed.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            long seconds;
            if (long.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer, Invariant, out seconds) && seconds >= 0)
            {
                if (seconds == 0)
                {
                    return null;
                }
                var span = TimeSpan.FromSeconds(seconds);
                return ((int)span.TotalHours).ToString("00", Invariant) + ":" + span.Minutes.ToString("00", Invariant);
            }
            return value.Trim();
        }

        /// <summary>
        /// Returns the detail list found under the first of several names, or the record itself
        /// wrapped in an array when it carries a day of its own; null when neither applies.
        /// </summary>
        private static JArray RegDetails(JToken record)
        {
            foreach (var name in new[] { "regDetails", "details", "regularizationDetails", "entries" })
            {
                var arr = GetObjectValue(record, name) as JArray;
                if (arr != null)
                {
                    return arr;
                }
            }
            // a record may carry a single day directly on the record
            return RecordField(record, "date", "regDate", "attendanceDate", "fromDate") != null ? new JArray(record) : null;
        }

        /// <summary>
        /// Tries full date-time or date-only formats first, then epoch milliseconds, then a clock
        /// time on the given day; returns null when none fits.
        /// </summary>
        private static DateTime? RegTime(string text, DateTime? day)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            text = text.Trim();
            DateTime value;
            if (DateTime.TryParseExact(text, RegTimeFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out value))
            {
                return value;
            }
            long epoch;
            // Only integers above 100000000000 are taken as milliseconds since 1970 UTC and
            // converted to local time; smaller numbers fall through.
            if (long.TryParse(text, System.Globalization.NumberStyles.Integer, Invariant, out epoch) && epoch > 100000000000L)
            {
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(epoch).ToLocalTime();
            }
            // Clock-only text needs a day: "09:15" with a day gives that day at 09:15, and without
            // one it yields null.
            if (day != null && DateTime.TryParseExact(text, RegClockFormats, Invariant, DateTimeStyles.AllowWhiteSpaces, out value))
            {
                return day.Value.Date.Add(value.TimeOfDay);
            }
            return null;
        }

        /// <summary>
        /// The date-only formats at the end let the same parser read a detail's date.
        /// </summary>
        private static readonly string[] RegTimeFormats =
        {
            "dd-MMM-yyyy HH:mm:ss", "dd-MMM-yyyy HH:mm", "dd-MMM-yyyy hh:mm tt", "dd-MMM-yyyy hh:mm:ss tt",
            "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm",
            "MM/dd/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm",
            "dd-MMM-yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "MM/dd/yyyy"
        };
        private static readonly string[] RegClockFormats = { "HH:mm:ss", "HH:mm", "hh:mm tt", "hh:mm:ss tt", "h:mm tt", "H:mm" };

        /// <summary>
        /// Comma-separated property names of an object, for log lines.
        /// </summary>
        private static string FieldNames(JToken token)
        {
            var obj = token as JObject;
            if (obj == null)
            {
                return "(not an object)";
            }
            var names = new List<string>();
            foreach (var property in obj.Properties())
            {
                names.Add(property.Name);
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Fetches one page of ungrouped attendance/entries for a date range at the given offset. A
        /// status other than "success" throws a plain exception, not a server error, so Collect
        /// does not retry day by day but abandons the entries read for this cycle.
        /// </summary>
        private JArray GetEntriesPage(DateTime from, DateTime to, int offset)
        {
            var url = _apiBaseUrl + "/attendance/entries?from_date=" + Uri.EscapeDataString(from.ToString(_queryDateFormat, Invariant))
                + "&to_date=" + Uri.EscapeDataString(to.ToString(_queryDateFormat, Invariant))
                + "&group_entries_by_date=false&group_entries_by_employee=false&offset=" + offset;
            var body = SendWithRetry(url, "ATTENDANCE");
            var json = JObject.Parse(body);
            var status = (string)json["status"];
            if (status != null && !status.Equals("success", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Zoho returned status '" + status + "': " + (string)json["message"]);
            }
            // The ungrouped flags make data a flat array; any other shape is a format error.
            var entries = json["data"] as JArray;
            if (entries == null)
            {
                throw new FormatException("Zoho attendance/entries response has no ungrouped data array.");
            }
            return entries;
        }

        // Each distinct scope notice is logged once.
        private void LogScopeSkipped(string area, ZohoScopeException ex)
        {
            // Each distinct text is logged once per process; a message with different text logs
            // again.
            var notice = area + " skipped - OAuth scope missing on the refresh token. " + ex.Message;
            lock (SkipNoticesWritten)
            {
                if (!SkipNoticesWritten.Add(notice))
                {
                    return;
                }
            }
            _log(area, notice);
        }

        /// <summary>
        /// Sends one GET to Zoho after a fixed order of gates: the daily block, the per-API
        /// throttle lock, the daily budget for non-live APIs, the module switch, and the 60-minute
        /// scope block. It then tries up to three times and turns Zoho's answers into typed
        /// exceptions that the callers act on.
        /// </summary>
        private string SendWithRetry(string url, string module)
        {
            string stopReason;
            if (ZohoApiLimit.Blocked(out stopReason))
            {
                throw new ZohoDailyLimitException(stopReason);
            }
            // The key identifies the endpoint for locks, budget notices and the live check.
            var api = ZohoApiLimit.ApiKey(url);
            string throttleReason;
            if (ZohoApiLimit.Locked(api, out throttleReason))
            {
                throw new ZohoThrottledException(throttleReason);
            }
            // Live attendance reads take the whole budget; every other call declines once the non-live share
            // is used.
            var live = IsLiveApi(api);
            if (!live && !WithinBudget("ZohoBudget " + api))
            {
                throw new ZohoBudgetException("Zoho API budget for today is used; " + api + " was not called and continues tomorrow.");
            }
            var offReason = ZohoConfigStore.CheckModule(module);
            if (offReason != null)
            {
                throw new ConfigurationErrorsException("Zoho API call skipped: " + offReason);
            }
            // A module whose refresh token lacks its OAuth scope keeps returning Zoho error 7218; skip calls for
            // the blocked window (60 minutes) instead of re-polling a known-missing grant.
            lock (ScopeBlocked)
            {
                DateTime blockedUntil;
                if (ScopeBlocked.TryGetValue(module, out blockedUntil) && DateTime.UtcNow < blockedUntil)
                {
                    throw new ZohoScopeException("Skipped " + module + ": the refresh token lacks the OAuth scope it needs (retried every 60 minutes).");
                }
            }
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // A token is fetched on every attempt, so the retry after an invalidated token
                // uses a fresh one.
                var accessToken = GetAccessToken(module);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Counted before the request, so a failed call still uses budget.
                    ZohoApiLimit.CountCall();
                    var okBody = HttpGet(url, accessToken);
                    // Only short bodies, under 2000 characters, are checked for the limit or
                    // throttle texts, so large data answers are not scanned.
                    var dailyLimit = okBody.Length < 2000 && ZohoApiLimit.IsLimitResponse(okBody);
                    var throttled = !dailyLimit && okBody.Length < 2000 && ZohoApiLimit.IsThrottleResponse(okBody);
                    // Every answer is logged with its outcome; the record count and body are kept
                    // only for real data.
                    ZohoApiCallLog.Write("Collector", "GET", url, 200, dailyLimit ? "DailyLimit" : throttled ? "Throttled" : "OK",
                        dailyLimit || throttled ? 0 : ZohoApiCallLog.CountRecords(url, okBody), watch.ElapsedMilliseconds,
                        dailyLimit || throttled ? okBody : null, dailyLimit || throttled ? null : okBody);
                    if (dailyLimit)
                    {
                        throw DailyLimit(okBody);
                    }
                    if (throttled)
                    {
                        throw Throttled(api, okBody);
                    }
                    return okBody;
                }
                catch (WebException ex)
                {
                    var response = ex.Response as HttpWebResponse;
                    ZohoApiCallLog.Write("Collector", "GET", url, response == null ? (int?)null : (int)response.StatusCode, response != null && response.StatusCode == (HttpStatusCode)429 ? "Throttled" : "Error", 0, watch.ElapsedMilliseconds, ex.Message, null);
                    // With no HTTP response (timeout, DNS or connection failure), the WebException
                    // goes to the caller unchanged.
                    if (response == null)
                    {
                        throw;
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        var body = ReadBody(response);
                        // Error 7218 / invalid OAuth scope: the token was issued without the module's scope.
                        // Retrying cannot help until the refresh token is regenerated.
                        if (body.IndexOf("OAuth Scope", StringComparison.OrdinalIgnoreCase) >= 0
                            || body.IndexOf("INVALID_OAUTHSCOPE", StringComparison.OrdinalIgnoreCase) >= 0
                            || body.Contains("7218"))
                        {
                            // The module is blocked for 60 minutes, so the following calls fail
                            // fast without reaching Zoho.
                            lock (ScopeBlocked)
                            {
                                ScopeBlocked[module] = DateTime.UtcNow.AddMinutes(60);
                            }
                            throw new ZohoScopeException("Zoho says the refresh token lacks the OAuth scope for "
                                + module + " (" + url + "): " + body);
                        }
                        // First 401 without a scope error: the cached token is dropped and the
                        // call is repeated with a new one.
                        if (attempt == 0)
                        {
                            InvalidateAccessToken(module, accessToken);
                            continue;
                        }
                        // A second 401 puts the scope this module most likely needs into the error
                        // text.
                        var scopeHint = module == "FORMS" || module == "WFH_FORM" || module == "LEAVE" ? (module == "LEAVE" ? "ZOHOPEOPLE.leave.READ" : "ZOHOPEOPLE.forms.READ") : "ZOHOPEOPLE.attendance.READ (or ALL)";
                        throw new Exception("Zoho rejected a freshly issued access token (HTTP 401) for " + url + " : " + body
                            + " | The refresh token was probably generated without the scope this call needs (" + scopeHint + "). Generate a new refresh token with that scope (client credentials stay the same), save it on the screen, and run Test API.", ex);
                    }
                    if (response.StatusCode == (HttpStatusCode)429)
                    {
                        // HTTP 429 locks only this API, for ten minutes.
                        throw Throttled(api, "Zoho HTTP 429: " + ReadBody(response));
                    }
                    // Server errors wait 10 and then 20 seconds before the second and third
                    // attempts. The third failure throws ZohoServerException, which Collect uses
                    // to retry day by day or to switch to fetchLatestAttEntries.
                    if ((int)response.StatusCode >= 500)
                    {
                        var serverBody = ReadBody(response);
                        if (attempt < 2)
                        {
                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10 * (attempt + 1)));
                            continue;
                        }
                        throw new ZohoServerException("Zoho HTTP " + (int)response.StatusCode + " (after 3 attempts): " + serverBody, ex);
                    }
                    // Other statuses are checked for limit and throttle texts before failing as a
                    // plain exception.
                    var errorBody = ReadBody(response);
                    if (ZohoApiLimit.IsLimitResponse(errorBody))
                    {
                        throw DailyLimit(errorBody);
                    }
                    if (ZohoApiLimit.IsThrottleResponse(errorBody))
                    {
                        throw Throttled(api, errorBody);
                    }
                    throw new Exception("Zoho HTTP " + (int)response.StatusCode + ": " + errorBody, ex);
                }
            }
            throw new Exception("Zoho request failed after retries: " + url);
        }

        /// <summary>
        /// Burst protection: only the API that was throttled is stopped, for ten minutes; the other APIs are
        /// unaffected.
        /// </summary>
        private ZohoThrottledException Throttled(string api, string answer)
        {
            // Locks this API for ten minutes, then reads back the lock's reason text for the log
            // and the exception.
            ZohoApiLimit.Lock(api, 10);
            string reason;
            ZohoApiLimit.Locked(api, out reason);
            _log("ZohoCollect", reason + " The other Zoho APIs continue. Zoho answer: "
                + (answer.Length > 300 ? answer.Substring(0, 300) : answer));
            return new ZohoThrottledException(reason);
        }

        private ZohoDailyLimitException DailyLimit(string answer)
        {
            // Marks the daily limit as reached, reads back the block reason and saves the usage at
            // once; the log notice appears once.
            ZohoApiLimit.Reached();
            string reason;
            ZohoApiLimit.Blocked(out reason);
            SaveApiUsage();
            if (ZohoApiLimit.FirstNotice("ZohoApiLimit"))
            {
                _log("ZohoCollect", reason + " Zoho answer: " + answer);
            }
            return new ZohoDailyLimitException(reason);
        }

        /// <summary>
        /// Today's quota cut-off: Zoho_DailyApiLimit and the percentage kept for the live punches. Live attendance
        /// reads (IsLiveApi) never ask this and always take the quota that is left.
        /// </summary>
        private bool WithinBudget(string area)
        {
            // A limit of 5000 with a 20% reserve leaves 4000 calls for non-live readers. A limit
            // of 0 disables the budget, and the reserve is clamped to 0..90 percent.
            var dailyLimit = Math.Max(0, ParseInt(Setting("Zoho_DailyApiLimit", "5000"), 5000));
            if (dailyLimit == 0)
            {
                return true;
            }
            var reserve = Math.Min(90, Math.Max(0, ParseInt(Setting("Zoho_ApiReservePercent", "20"), 20)));
            var allowance = dailyLimit - dailyLimit * reserve / 100;
            var used = ZohoApiLimit.UsedToday();
            if (used < allowance)
            {
                return true;
            }
            // The budget notice is logged once per area and day.
            if (ZohoApiLimit.FirstNotice("budget " + area + " " + DateTime.Today.ToString("yyyy-MM-dd", Invariant)))
            {
                _log(area, "Zoho API budget for today used: " + used + " call(s) of " + allowance + " (Zoho_DailyApiLimit "
                    + dailyLimit + " less " + reserve + "% kept for the live punches). " + area
                    + " continues tomorrow; nothing is lost, its look-back reads the missed days again.");
            }
            return false;
        }

        /// <summary>
        /// Live attendance reads, which keep the full quota: fetchLatestAttEntries and the attendance/entries read.
        /// History (getAttendanceEntries) shares the non-live allowance with the other readers.
        /// </summary>
        private static bool IsLiveApi(string api)
        {
            // fetchLatestAttEntries and attendance/entries count as live, and the history endpoint
            // is excluded explicitly.
            if (api.IndexOf("fetchLatestAttEntries", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return api.IndexOf("attendance/entries", StringComparison.OrdinalIgnoreCase) >= 0
                && api.IndexOf("getAttendanceEntries", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// True when the interval setting is 0, no last sync is stored, the stored time lies in the future, or the
        /// interval has passed since the last sync.
        /// </summary>
        private bool SyncDue(string lastKey, string intervalKey, int defaultMinutes)
        {
            // An interval of 30 minutes after a sync at 10:00 UTC becomes due at 10:30. A negative
            // interval counts as 0 and is always due.
            var intervalMinutes = Math.Max(0, ParseInt(Setting(intervalKey, defaultMinutes.ToString(Invariant)), defaultMinutes));
            if (intervalMinutes == 0)
            {
                return true;
            }
            DateTime lastSync;
            if (!DateTime.TryParseExact(Setting(lastKey, "") ?? "", "o", Invariant, DateTimeStyles.RoundtripKind, out lastSync))
            {
                return true;
            }
            lastSync = lastSync.ToUniversalTime();
            // A stored time more than five minutes ahead counts as due, so a clock step cannot
            // block the sync.
            return lastSync > DateTime.UtcNow.AddMinutes(5) || DateTime.UtcNow >= lastSync.AddMinutes(intervalMinutes);
        }

        private void MarkSynced(string lastKey)
        {
            // Stored as round-trip UTC text, which SyncDue reads back.
            SaveSettingNow(lastKey, DateTime.UtcNow.ToString("o", Invariant));
        }

        /// <summary>
        /// A full look-back read once a day (at Zoho_FullSyncTime), otherwise only the last Zoho_RecentDays days.
        /// </summary>
        private DateTime LookbackFrom(string doneKey, int lookbackDays, DateTime runStart, out bool full)
        {
            // With a 90-day look-back, 7 recent days and a full read done yesterday, a run at
            // 01:30 with the full-sync time at 02:00 covers 7 days, while one at 02:15 covers 90.
            // A done date older than yesterday always gives a full read.
            var lookback = runStart.Date.AddDays(-lookbackDays);
            var recent = Math.Max(0, ParseInt(Setting("Zoho_RecentDays", "7"), 7));
            // full starts true, so every early return below is a full read.
            full = true;
            if (recent == 0 || recent >= lookbackDays)
            {
                return lookback;
            }
            DateTime done;
            if (!DateTime.TryParseExact(Setting(doneKey, "") ?? "", "yyyy-MM-dd", Invariant, DateTimeStyles.None, out done))
            {
                return lookback;
            }
            if (done.Date < runStart.Date)
            {
                DateTime fullTime;
                var dueAt = DateTime.TryParseExact(Setting("Zoho_FullSyncTime", "02:00"), new[] { "HH:mm", "H:mm" }, Invariant, DateTimeStyles.None, out fullTime) ? fullTime.TimeOfDay : new TimeSpan(2, 0, 0);
                if (runStart.TimeOfDay >= dueAt || done.Date < runStart.Date.AddDays(-1))
                {
                    return lookback;
                }
            }
            full = false;
            return runStart.Date.AddDays(-recent);
        }

        private void MarkFullDone(string doneKey, DateTime runStart, string area)
        {
            // Stores today's date, so LookbackFrom treats today's full read as done.
            SaveSettingNow(doneKey, runStart.Date.ToString("yyyy-MM-dd", Invariant));
            _log(area, "Full look-back read done; the next syncs read the last " + ParseInt(Setting("Zoho_RecentDays", "7"), 7)
                + " day(s) only, until the next full read at " + Setting("Zoho_FullSyncTime", "02:00") + ".");
        }

        private void SaveApiUsage()
        {
            // The counter is seeded once per instance from the stored usage, and only a changed
            // usage text is saved, so unchanged usage causes no write.
            if (!_usageSeeded)
            {
                _usageSeeded = true;
                ZohoApiLimit.Seed(Setting("Zoho_ApiUsage", ""));
            }
            var usage = ZohoApiLimit.Usage();
            if (usage == _savedUsage)
            {
                return;
            }
            _savedUsage = usage;
            SaveSettingNow("Zoho_ApiUsage", usage);
        }

        private bool _usageSeeded;
        private string _savedUsage;

        private string GetAccessToken(string module)
        {
            // Credentials are read per module, so modules can use different refresh tokens.
            string refreshToken, clientId, clientSecret;
            ZohoConfigStore.GetCredentials(module, out clientId, out clientSecret, out refreshToken);
            // The token cache is keyed by the accounts URL and the credentials; the callback,
            // which the cache may invoke, posts a refresh_token grant to the token endpoint.
            return ZohoAccessTokenCache.Get(_accountsUrl, clientId, clientSecret, refreshToken, () =>
            {
                var tokenForm = "refresh_token=" + Uri.EscapeDataString(refreshToken)
                    + "&client_id=" + Uri.EscapeDataString(clientId)
                    + "&client_secret=" + Uri.EscapeDataString(clientSecret)
                    + "&grant_type=refresh_token";
                return HttpPostForm(_accountsUrl + "/oauth/v2/token", tokenForm);
            });
        }

        private void InvalidateAccessToken(string module, string rejectedToken)
        {
            string refreshToken, clientId, clientSecret;
            ZohoConfigStore.GetCredentials(module, out clientId, out clientSecret, out refreshToken);
            // Reads the module's credentials the same way GetAccessToken does before passing the
            // rejected token to the cache.
            ZohoAccessTokenCache.Invalidate(_accountsUrl, clientId, clientSecret, refreshToken, rejectedToken);
        }

        private static string HttpGet(string url, string accessToken)
        {
            // GetResponse throws WebException for a non-success status, and SendWithRetry inspects
            // it.
            var request = CreateRequest(url, "GET");
            request.Headers["Authorization"] = "Zoho-oauthtoken " + accessToken;
            request.Accept = "application/json";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                return ReadBody(response);
            }
        }

        private static string HttpPostForm(string url, string form)
        {
            var request = CreateRequest(url, "POST");
            request.ContentType = "application/x-www-form-urlencoded";
            var bytes = Encoding.UTF8.GetBytes(form);
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadBody(response);
                }
            }
            catch (WebException ex)
            {
                // The token endpoint's error body is carried in the exception message.
                var response = ex.Response as HttpWebResponse;
                throw new Exception("Zoho token HTTP error: " + (response != null ? ReadBody(response) : ex.Message), ex);
            }
        }

        private static HttpWebRequest CreateRequest(string url, string method)
        {
            // Adds TLS 1.2 to the process-wide protocol set on every request, keeping any
            // protocols already enabled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | ServicePointManager.SecurityProtocol;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // 60-second timeout; keep-alive is off, so each call opens its own connection.
            request.Timeout = 60000;
            request.KeepAlive = false;
            return request;
        }

        private static string ReadBody(HttpWebResponse resp)
        {
            // The body is read as UTF-8.
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Decides where this cycle's read starts: the checkpoint minus the overlap, else the
        /// initial from date, else the look-back days before now. It also sets _fromSource and, for
        /// a pending initial back-fill, _initialBackfillPending and the mode.
        /// </summary>
        private DateTime GetFromDate(DateTime now)
        {
            // The latest mode works to the minute, the entries mode from midnight.
            var latestDate = _useLatestApi ? now : now.Date;
            var lookbackDate = latestDate.AddDays(-_lookbackDays);
            _fromSource = "look-back " + _lookbackDays + " day(s)";
            try
            {
                var last = ReadCheckpoint();
                DateTime lastSyncUtc;
                if (last != null && DateTime.TryParseExact(last, "o", Invariant, DateTimeStyles.RoundtripKind, out lastSyncUtc))
                {
                    // With a 60-minute overlap, a checkpoint of 14:20 starts the latest read at
                    // 13:20 and the entries read at midnight of that day.
                    var incrementalFrom = lastSyncUtc.AddMinutes(-_overlapMinutes);
                    if (!_useLatestApi)
                    {
                        incrementalFrom = incrementalFrom.Date;
                    }
                    _fromSource = "last sync " + lastSyncUtc.ToString("yyyy-MM-dd HH:mm", Invariant);
                    return incrementalFrom;
                }
                if (_initialFromDate != null)
                {
                    _fromSource = "initial from date " + _initialFromDate.Value.ToString("yyyy-MM-dd", Invariant) + " (no last sync recorded)";
                    // The back-fill is done when the stored marker, taken from settings or else
                    // from the state file, equals the configured initial date, so changing the
                    // date starts a new back-fill.
                    var completedBackfill = ZohoConfigStore.Get("Zoho_BackfillDone");
                    if (string.IsNullOrWhiteSpace(completedBackfill))
                    {
                        completedBackfill = File.Exists(_backfillStateFile) ? File.ReadAllText(_backfillStateFile) : "";
                    }
                    if (!string.Equals((completedBackfill ?? "").Trim(), _initialFromDate.Value.ToString("yyyy-MM-dd", Invariant), StringComparison.Ordinal))
                    {
                        _initialBackfillPending = true;
                        // Zoho_BackfillApi picks the back-fill mode: only "Entries" uses
                        // attendance/entries. Anything else uses fetchLatestAttEntries, which
                        // hands older days to the history read.
                        _useLatestApi = !string.Equals(Setting("Zoho_BackfillApi", "Latest"), "Entries", StringComparison.OrdinalIgnoreCase);
                    }
                    return _initialFromDate.Value;
                }
            }
            catch (Exception ex)
            {
                // Any checkpoint read error falls back to the look-back instead of failing the
                // cycle.
                _log("ZohoCollect", "GetFromDate(); Could not read the checkpoint, using the look-back. " + ex.Message);
            }
            return lookbackDate;
        }

        private string ReadCheckpoint()
        {
            // The stored setting wins over the state file.
            var stored = ZohoConfigStore.Get("Zoho_LastSync");
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return stored.Trim();
            }
            return File.Exists(_stateFile) ? File.ReadAllText(_stateFile).Trim() : null;
        }

        /// <summary>
        /// Writes the checkpoint through the save handler, or to the state file when there is no
        /// handler or it fails; returns false only when the file write fails too.
        /// </summary>
        private bool SaveLastSync(DateTime when)
        {
            var value = when.ToString("o", Invariant);
            if (_saveSetting != null)
            {
                try
                {
                    _saveSetting("Zoho_LastSync", value);
                    return true;
                }
                catch (Exception ex)
                {
                    _log("ZohoCollect", "SaveLastSync(); could not write the checkpoint to the database, using the state file. " + ex.Message);
                }
            }
            try
            {
                File.WriteAllText(_stateFile, value);
                return true;
            }
            catch (Exception ex)
            {
                _log("ZohoCollect", "SaveLastSync(); " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ends one attendance cycle: logs the summary and decides the checkpoint. A failure-free cycle moves the
        /// checkpoint to this cycle's start. A cycle that failed a punch, or skipped an employee without a unique
        /// Renvelio mapping, holds the checkpoint near this cycle's from (at most Zoho_MaxRetryDays back), so
        /// those days are read again on the next cycles. Returns true when the checkpoint advanced to this
        /// cycle's start.
        /// </summary>
        private bool FinishCycle(DateTime runStart, string mode, int inserted, DateTime from)
        {
            _log("ZohoCollect", "Cycle (" + mode + ") from " + from.ToString("yyyy-MM-dd HH:mm", Invariant) + ": "
                + inserted + " punch(es) passed to raw data, " + _skippedPunches + " skipped (no employee), "
                + _failedPunches + " failed.");
            if (_failedPunches == 0 && _skippedPunches == 0)
            {
                return SaveLastSync(runStart);
            }
            // Hold the checkpoint so the next cycle starts at this cycle's from again (the overlap is subtracted
            // when it is read), but never more than Zoho_MaxRetryDays back.
            var heldAt = from.AddMinutes(_overlapMinutes);
            // From 08:00 with a 60-minute overlap holds the checkpoint at 09:00, so the next from
            // is 08:00 again. A from older than Zoho_MaxRetryDays is raised to that limit, and the
            // older days are not read again.
            var oldestAllowed = runStart.AddDays(-_maxRetryDays);
            if (heldAt < oldestAllowed)
            {
                heldAt = oldestAllowed;
            }
            // The save result is not checked here; the method reports false either way.
            SaveLastSync(heldAt);
            _log("ZohoCollect", "Checkpoint held at " + heldAt.ToString("yyyy-MM-dd HH:mm", Invariant)
                + " because some punches were not collected; the next cycle reads them again (see the messages above).");
            return false;
        }

        private void SaveInitialBackfillCompleted()
        {
            // Called only while a back-fill is pending, which requires an initial date. It writes
            // through the save handler and always to the state file as well, so GetFromDate finds
            // the marker either way.
            var value = _initialFromDate.Value.ToString("yyyy-MM-dd", Invariant);
            if (_saveSetting != null)
            {
                try
                {
                    _saveSetting("Zoho_BackfillDone", value);
                }
                catch (Exception ex)
                {
                    _log("ZohoCollect", "SaveInitialBackfillCompleted(); could not write to the database, using the state file. " + ex.Message);
                }
            }
            try
            {
                File.WriteAllText(_backfillStateFile, value);
            }
            catch (Exception ex)
            {
                _log("ZohoCollect", "SaveInitialBackfillCompleted(); " + ex.Message);
            }
        }

        /// <summary>
        /// Walks a path of property names through nested objects. A missing step or a non-object in
        /// between gives null, as does a final object, array or JSON null. Names match exactly, so
        /// Str(entry, "punch_in", "punch") reads entry.punch_in.punch.
        /// </summary>
        private static string Str(JToken token, params string[] path)
        {
            foreach (var p in path)
            {
                if (token == null || token.Type != JTokenType.Object)
                {
                    return null;
                }
                token = token[p];
            }
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Object || token.Type == JTokenType.Array ? null : (string)token;
        }

        private static string Setting(string key, string defaultValue)
        {
            // Only a null from the store falls back to the default.
            return ZohoConfigStore.Get(key) ?? defaultValue;
        }
    }
}
