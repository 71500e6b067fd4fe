/*
 * Holds the configuration and employee-matching pieces of a Zoho People integration.
 * ZohoConfigStore keeps database rows loaded by Load in an in-memory dictionary that is swapped as
 * a whole; Get prefers those values over App.config. The store also decides, per module, which
 * credentials and scopes apply, and CheckModule explains why a module cannot run.
 * ZohoEmployeeMapper indexes an employee table by code, Zoho id, custom id and name, and returns a
 * code only when exactly one employee matches. Its id conversion reads its pattern through
 * ZohoConfigStore.Get. The remaining types carry employee and punch data and group Zoho failures
 * into exception types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Configuration;

namespace RenvelioCollectRawConsole
{
    public static class ZohoModules
    {
        public const string Attendance = "ATTENDANCE";
        public const string Leave = "LEAVE";
        public const string WfhOnDuty = "WFH_ONDUTY";
        public const string WfhForm = "WFH_FORM";
        public const string Forms = "FORMS";
        public const string AttendancePush = "ATTENDANCE_PUSH";

        /// <summary>
        /// Attendance and WFH_ONDUTY get the attendance read scope, push gets attendance ALL, and
        /// leave gets leave read; WFH_FORM, FORMS, null and any unknown name fall to forms read.
        /// </summary>
        public static string DefaultScope(string module)
        {
            switch (module)
            {
                case Attendance:
                case WfhOnDuty:
                    return "ZOHOPEOPLE.attendance.READ";
                case AttendancePush:
                    return "ZOHOPEOPLE.attendance.ALL";
                case Leave:
                    return "ZOHOPEOPLE.leave.READ";
                default:
                    return "ZOHOPEOPLE.forms.READ";
            }
        }
    }

    // Values saved on the screen (database rows) take precedence over App.config.
    // Rows whose value starts with "enc:" are decrypted as they are loaded; a row
    // that cannot be decrypted is skipped and reported in LoadWarnings.
    public static class ZohoConfigStore
    {
        /// <summary>
        /// The prefix is matched ordinally and case-sensitively, so a value starting with "ENC:" is
        /// kept as literal text.
        /// </summary>
        const string EncryptedPrefix = "enc:";
        static readonly object Sync = new object();
        /// <summary>
        /// Load replaces this reference rather than editing it, and every read takes Sync, so
        /// readers see either the old set or the new one.
        /// </summary>
        static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> _loadWarnings = new List<string>();

        /// <summary>
        /// Returns a copy, so callers can keep it while a later Load clears the list.
        /// </summary>
        public static string[] LoadWarnings { get { lock (Sync) return _loadWarnings.ToArray(); } }

        // Where the live value comes from. The screen (database) always wins.
        public static string SourceOf(string key)
        {
            // Because the database is checked first, an App.config value is reported only when no
            // non-blank database value exists. In multi-module mode, a Zoho_Leave* key missing
            // from the database reports "default" even if App.config has it.
            if (FromDatabase(key) != null) return "screen (database)";
            if (Get(key) != null) return "App.config";
            return "default";
        }

        // Puts a value into the in-memory cache; it is replaced by the next Load.
        public static void Override(string key, string value)
        {
            // A null is stored as "", which Get and FromDatabase treat as absent, so Override(key,
            // null) hides only the database value and Get falls through to App.config.
            lock (Sync) { _values[key] = value ?? ""; }
        }

        /// <summary>
        /// Builds the new dictionary outside the lock and swaps it in at the end. Rows with a blank
        /// key or a null or blank value are skipped, values and keys are trimmed, and a later row
        /// with the same key overwrites an earlier one. A null table empties the cache.
        /// </summary>
        public static void Load(DataTable rows, Func<string, string> decrypt)
        {
            Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> warnings = new List<string>();
            if (rows != null)
            {
                foreach (DataRow r in rows.Rows)
                {
                    string key = Convert.ToString(r["ConfigKey"]);
                    string value = r["ConfigValue"] == DBNull.Value ? null : Convert.ToString(r["ConfigValue"]);
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) continue;
                    value = value.Trim();
                    // For example, "enc:abc" passes "abc" to decrypt. If decrypt is null, throws,
                    // or returns an empty string, a warning is recorded and the row is dropped, so
                    // Get falls back to App.config for that key.
                    if (value.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
                    {
                        string plain = "";
                        try { plain = decrypt == null ? "" : decrypt(value.Substring(EncryptedPrefix.Length)); }
                        catch (Exception) { /* reported below */ }
                        if (string.IsNullOrEmpty(plain))
                        {
                            warnings.Add(key + " is saved on the screen but could not be decrypted here; "
                                + "App.config's value is used instead.");
                            continue;
                        }
                        value = plain;
                    }
                    loaded[key.Trim()] = value;
                }
            }
            lock (Sync)
            {
                // The warnings are replaced under the same lock as the values, so LoadWarnings
                // always matches the loaded set.
                _values = loaded;
                _loadWarnings.Clear();
                _loadWarnings.AddRange(warnings);
            }
        }

        /// <summary>
        /// A non-blank cached value is returned as stored (Load trims it, Override does not); an
        /// App.config value is trimmed. Blank values on either side count as missing and give null.
        /// </summary>
        public static string Get(string key)
        {
            string databaseValue;
            lock (Sync) { _values.TryGetValue(key, out databaseValue); }
            if (!string.IsNullOrWhiteSpace(databaseValue)) return databaseValue;
            // In multi-module mode the Zoho_Leave* keys never fall back to App.config.
            if (ModulesManaged && key.StartsWith("Zoho_Leave", StringComparison.OrdinalIgnoreCase)) return null;
            string fileValue = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(fileValue) ? null : fileValue.Trim();
        }

        // What the screen saved itself, ignoring App.config.
        public static string FromScreen(string key)
        {
            return FromDatabase(key);
        }

        /// <summary>
        /// Reads only the cache, with no App.config fallback; blank values come back as null.
        /// </summary>
        static string FromDatabase(string key)
        {
            string databaseValue;
            lock (Sync) { _values.TryGetValue(key, out databaseValue); }
            return string.IsNullOrWhiteSpace(databaseValue) ? null : databaseValue;
        }

        // ===== Multi-module credentials ==========================================
        // Each module may hold its own credentials and scopes under a
        // Module.<module>.* prefix; otherwise the top-level values are used.

        public static bool ModulesManaged
        {
            // Read only from the database cache, so setting it in App.config has no effect. Only
            // "true" in any letter case counts; "1" or "yes" leave the mode off.
            get { return string.Equals(FromDatabase("Zoho_ModulesManaged"), "true", StringComparison.OrdinalIgnoreCase); }
        }

        // Without multi-module mode every module counts as enabled.
        public static bool IsModuleEnabled(string module)
        {
            if (!ModulesManaged) return true;
            // For example, LEAVE runs only when "Module.LEAVE.Enabled" is saved as "true"; a
            // missing key switches the module off.
            return string.Equals(FromDatabase("Module." + module + ".Enabled"), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAttendanceFamily(string module)
        {
            // These three modules can borrow ATTENDANCE's credentials in CredentialModule.
            return module == ZohoModules.Attendance || module == ZohoModules.WfhOnDuty || module == ZohoModules.AttendancePush;
        }

        // The module that holds this module's credentials: its own
        // Module.<module>.RefreshToken when one exists, otherwise ATTENDANCE for
        // the attendance family, otherwise null (top-level credentials).
        static string CredentialModule(string module)
        {
            // For example, WFH_ONDUTY with no token of its own but a saved ATTENDANCE token
            // resolves to ATTENDANCE, while LEAVE without its own token gives null. This does not
            // check ModulesManaged, so saved per-module tokens apply even when multi-module mode
            // is off.
            if (FromDatabase("Module." + module + ".RefreshToken") != null) return module;
            if (IsAttendanceFamily(module) && FromDatabase("Module.ATTENDANCE.RefreshToken") != null) return ZohoModules.Attendance;
            return null;
        }

        /// <summary>
        /// Outputs are never null. The top-level path uses ?? "", and on the module path the
        /// refresh token was just found non-blank, while the client id and secret fall back to the
        /// top-level values and then to "".
        /// </summary>
        public static void GetCredentials(string module, out string clientId, out string clientSecret, out string refreshToken)
        {
            string owner = CredentialModule(module);
            if (owner == null)
            {
                clientId = Get("Zoho_ClientId") ?? "";
                clientSecret = Get("Zoho_ClientSecret") ?? "";
                refreshToken = Get("Zoho_RefreshToken") ?? "";
                return;
            }
            refreshToken = FromDatabase("Module." + owner + ".RefreshToken");
            clientId = FromDatabase("Module." + owner + ".ClientId") ?? (Get("Zoho_ClientId") ?? "");
            clientSecret = FromDatabase("Module." + owner + ".ClientSecret") ?? (Get("Zoho_ClientSecret") ?? "");
        }

        public static bool HasCredentials(string module)
        {
            string clientId, clientSecret, refreshToken;
            GetCredentials(module, out clientId, out clientSecret, out refreshToken);
            // Comparing with "" is enough because GetCredentials never returns null, and blank
            // values were already turned into "".
            return clientId != "" && clientSecret != "" && refreshToken != "";
        }

        // Why a module cannot run right now, or null when it can.
        public static string CheckModule(string module)
        {
            // The checks run in a fixed order, enabled, then credentials, then scope, so the first
            // reason found is the one reported.
            if (!IsModuleEnabled(module))
                return "module " + module + " is switched off on the Zoho People API configuration screen.";
            if (!HasCredentials(module))
                return "module " + module + " has no client id / client secret / refresh token configured in this database. "
                     + "Enter them on Organization Settings > API Configuration > Zoho People API and Save, using the "
                     + "website that points to the same database as this service / console (check the ConnectionString "
                     + "in App.config).";
            // Scope is checked only in multi-module mode; otherwise a module with credentials can
            // always run.
            if (!ModulesManaged) return null;
            string required = FromDatabase("Module." + module + ".Scope") ?? ZohoModules.DefaultScope(module);
            string owner = CredentialModule(module);
            string granted = FromDatabase("Module." + module + ".GrantedScope");
            // The granted scope is looked up on the module itself, then on the module whose
            // credentials it borrows, and then at top level only when it uses top-level
            // credentials.
            if (granted == null && owner != null && owner != module) granted = FromDatabase("Module." + owner + ".GrantedScope");
            // A module without credentials of its own runs on the top-level grant.
            if (granted == null && owner == null) granted = Get("Zoho_GrantedScope");
            // When no grant is recorded, the module is allowed to run. For example, required
            // "ZOHOPEOPLE.leave.READ" against a grant of "ZOHOPEOPLE.attendance.ALL" returns the
            // mismatch message.
            if (string.IsNullOrWhiteSpace(granted) || ScopeCovers(granted, required)) return null;
            return "module " + module + " needs scope " + required +
                   " but the refresh token only has: " + granted + ".";
        }

        // A grant matches the required scope exactly, or its ".ALL" form covers it.
        public static bool ScopeCovers(string grantedList, string required)
        {
            // Grants may be separated by commas, spaces or semicolons. For example,
            // "ZOHOPEOPLE.attendance.READ" gives withAll "ZOHOPEOPLE.attendance.ALL", so either
            // string in the list matches. A scope with no dot, or with its only dot at position 0,
            // compares only exactly.
            string[] granted = grantedList.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int dot = required.LastIndexOf('.');
            string withAll = dot > 0 ? required.Substring(0, dot) + ".ALL" : required;
            foreach (string g in granted)
            {
                if (string.Equals(g, required, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(g, withAll, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    // Maps Zoho employee ids and names to the renvelio employee code.
    // Only unique matches resolve; an ambiguous or unknown key returns null.
    public sealed class ZohoEmployeeMapper
    {
        // Letters, then two digits, then the employee number that is kept.
        const string DefaultEmployeeIdRegex = @"^[A-Za-z]+\d{2}(\d+)$";

        /// <summary>
        /// Each key maps to a set of codes rather than one code, so a key shared by several
        /// employees is detected as ambiguous in TryGetUnique. The lookups ignore letter case.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> _codesByZohoId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, HashSet<string>> _codesByRenvelioId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, HashSet<string>> _codesByCustomId = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, HashSet<string>> _codesByName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rows must have Employee_Code_Id and the three name columns; ZohoEmployeeId and
        /// CustomZohoId are read only when present. DBNull cells convert to "" and so add no key.
        /// </summary>
        public ZohoEmployeeMapper(DataTable employees)
        {
            if (employees == null) throw new ArgumentNullException("employees");
            foreach (DataRow row in employees.Rows)
            {
                string code = Convert.ToString(row["Employee_Code_Id"], CultureInfo.InvariantCulture).Trim();
                // A row without a code adds nothing to any map.
                if (code.Length == 0) continue;
                // The code itself is also a valid renvelio-side input
                Add(_codesByRenvelioId, code, code);
                if (employees.Columns.Contains("ZohoEmployeeId"))
                {
                    string zohoId = Convert.ToString(row["ZohoEmployeeId"], CultureInfo.InvariantCulture).Trim();
                    if (zohoId.Length > 0) Add(_codesByZohoId, zohoId, code);
                }
                if (employees.Columns.Contains("CustomZohoId"))
                {
                    string customId = Convert.ToString(row["CustomZohoId"], CultureInfo.InvariantCulture).Trim();
                    if (customId.Length > 0) Add(_codesByCustomId, customId, code);
                }
                // Both the full name and first plus last name are indexed.
                string fullName = NormalizeName(
                    Convert.ToString(row["Employee_FirstName"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["Employee_MiddleName"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["Employee_LastName"], CultureInfo.InvariantCulture));
                if (fullName.Length > 0) Add(_codesByName, fullName, code);
                string shortName = NormalizeName(
                    Convert.ToString(row["Employee_FirstName"], CultureInfo.InvariantCulture),
                    Convert.ToString(row["Employee_LastName"], CultureInfo.InvariantCulture));
                // For example, first "X", middle "Y", last "Z" adds "X Y Z" and "X Z". With no
                // middle name, both keys are "X Z", and the set keeps the code once.
                if (shortName.Length > 0) Add(_codesByName, shortName, code);
            }
        }

        // Reduces a Zoho id to the employee number using Zoho_EmployeeIdRegex
        // (or the default pattern; "none" disables it). Ids with no match come
        // back unchanged.
        public static string ToRenvelioCode(string zohoEmployeeId)
        {
            string cleaned = (zohoEmployeeId ?? "").Trim();
            // With the default pattern, "ABC12345" matches letters "ABC", the digits "12", and
            // returns "345".
            string pattern = ZohoConfigStore.Get("Zoho_EmployeeIdRegex") ?? DefaultEmployeeIdRegex;
            // An empty id returns "" at once, and "none" turns the conversion off.
            if (cleaned.Length == 0 || string.Equals(pattern, "none", StringComparison.OrdinalIgnoreCase)) return cleaned;
            try
            {
                Match m = Regex.Match(cleaned, pattern);
                // A configured pattern with no capture group, or one whose group captures nothing,
                // leaves the id unchanged.
                if (m.Success && m.Groups.Count > 1 && m.Groups[1].Value.Length > 0) return m.Groups[1].Value;
            }
            catch (ArgumentException)
            {
                // a malformed configured pattern must never break a run; the
                // unchanged id is used instead
            }
            return cleaned;
        }

        // True when the derived code differs from what Zoho sent.
        public static bool IsDerived(string zohoEmployeeId)
        {
            // "ABC12345" becomes "345" and counts as derived; "12345" does not match the default
            // pattern, so it does not.
            return !string.Equals(ToRenvelioCode(zohoEmployeeId), (zohoEmployeeId ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        // Tries the custom id first; for a derived id, the derived code, then the
        // Zoho id, then the raw id as a renvelio code; otherwise the Zoho id,
        // the renvelio code and finally the name.
        public string Resolve(string zohoEmployeeId, string zohoEmployeeName)
        {
            string matchedCode;
            // The trimmed id is tried as a custom id before any other rule, even for derived ids.
            if (TryGetUnique(_codesByCustomId, (zohoEmployeeId ?? "").Trim(), out matchedCode)) return matchedCode;
            if (IsDerived(zohoEmployeeId))
            {
                // A null id never reaches this point, because IsDerived returns false for it.
                string raw = zohoEmployeeId.Trim();
                if (TryGetUnique(_codesByRenvelioId, ToRenvelioCode(raw), out matchedCode)) return matchedCode;
                bool viaZohoId = TryGetUnique(_codesByZohoId, raw, out matchedCode);
                // A Zoho-id match that only points back to the raw id itself is not accepted. In
                // that case the raw id is not tried as a code either, and the result is null.
                // Names are never tried for derived ids.
                if (viaZohoId && !string.Equals(matchedCode, raw, StringComparison.OrdinalIgnoreCase)) return matchedCode;
                if (!viaZohoId && TryGetUnique(_codesByRenvelioId, raw, out matchedCode)) return matchedCode;
                return null;
            }
            if (TryGetUnique(_codesByZohoId, (zohoEmployeeId ?? "").Trim(), out matchedCode)) return matchedCode;
            // For a non-derived id, both lookups in ResolveRenvelioId use the same trimmed value,
            // because the conversion left it unchanged.
            matchedCode = ResolveRenvelioId(zohoEmployeeId);
            if (!string.IsNullOrWhiteSpace(matchedCode)) return matchedCode;
            if (TryGetUnique(_codesByName, NormalizeName(zohoEmployeeName), out matchedCode)) return matchedCode;
            return null;
        }

        public string ResolveZohoId(string zohoEmployeeId)
        {
            string matchedCode;
            return TryGetUnique(_codesByZohoId, (zohoEmployeeId ?? "").Trim(), out matchedCode) ? matchedCode : null;
        }

        // Resolves a value as a renvelio code, either as given or after the
        // id convention has been applied.
        public string ResolveRenvelioId(string employeeCodeId)
        {
            // For example, "ABC12345" is first looked up as a code as it stands, and then as
            // "345".
            string cleaned = (employeeCodeId ?? "").Trim();
            string code;
            if (TryGetUnique(_codesByRenvelioId, cleaned, out code)) return code;
            return TryGetUnique(_codesByRenvelioId, ToRenvelioCode(cleaned), out code) ? code : null;
        }

        public string ResolveName(string zohoEmployeeName)
        {
            string matchedCode;
            return TryGetUnique(_codesByName, NormalizeName(zohoEmployeeName), out matchedCode) ? matchedCode : null;
        }

        // Feed a mapping learned later in the same run into the lookup table
        public void RememberZohoId(string zohoEmployeeId, string employeeCodeId)
        {
            // If the Zoho id already maps to a different code, the set grows to two, and later
            // lookups of that id become ambiguous and return null.
            if (!string.IsNullOrWhiteSpace(zohoEmployeeId) && !string.IsNullOrWhiteSpace(employeeCodeId))
                Add(_codesByZohoId, zohoEmployeeId.Trim(), employeeCodeId.Trim());
        }

        // True when the employee name keys one or more employees.
        public bool HasNameCandidate(string employeeName)
        {
            HashSet<string> candidates;
            // Unlike ResolveName, this is also true when the name is ambiguous.
            return _codesByName.TryGetValue(NormalizeName(employeeName), out candidates) && candidates.Count > 0;
        }

        static void Add(Dictionary<string, HashSet<string>> map, string key, string code)
        {
            HashSet<string> existing;
            if (!map.TryGetValue(key, out existing)) map[key] = existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            existing.Add(code);
        }

        static bool TryGetUnique(Dictionary<string, HashSet<string>> map, string key, out string code)
        {
            code = null;
            HashSet<string> candidates;
            // An empty key never matches, and zero or several candidates count as no match.
            if (key.Length == 0 || !map.TryGetValue(key, out candidates) || candidates.Count != 1) return false;
            foreach (string c in candidates) { code = c; break; }
            return true;
        }

        static string NormalizeName(params string[] parts)
        {
            // Null parts join as empty text, and splitting on an empty separator array breaks on
            // any whitespace. For example, (" X ", null, "Z") gives "X Z".
            string joined = string.Join(" ", parts ?? new string[0]);
            string[] tokens = joined.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", tokens).Trim();
        }
    }

    public sealed class ZohoEmployeeRecord
    {
        public string EmployeeId { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public string Gender { get; set; }
        public DateTime? DateOfJoining { get; set; }
        public string EmployeeStatus { get; set; }
        public string Department { get; set; }
        public string Designation { get; set; }
        public string Grade { get; set; }
        public string GradeNo { get; set; }
        public string EmployeeType { get; set; }
        public string EmployeeCategory { get; set; }
        public bool CreateIfMissing { get; set; }

        /// <summary>
        /// Blank parts are skipped and the rest are trimmed, so the result has no double spaces and
        /// is "" when all three parts are blank.
        /// </summary>
        public string FullName
        {
            get
            {
                List<string> parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(FirstName)) parts.Add(FirstName.Trim());
                if (!string.IsNullOrWhiteSpace(MiddleName)) parts.Add(MiddleName.Trim());
                if (!string.IsNullOrWhiteSpace(LastName)) parts.Add(LastName.Trim());
                return string.Join(" ", parts.ToArray());
            }
        }
    }

    public sealed class ZohoPunchAudit
    {
        public string EntryId { get; set; }
        public string EmployeeId { get; set; }
        public string EmployeeCodeId { get; set; }
        public string PunchType { get; set; }
        public DateTime PunchTime { get; set; }
        public string Location { get; set; }
        public string Source { get; set; }
        public string AttendanceStatus { get; set; }

        public SqlParameter[] ToSqlParameters()
        {
            return new SqlParameter[]
            {
                new SqlParameter("@EntryId", EntryId),
                new SqlParameter("@PunchType", PunchType),
                new SqlParameter("@EmployeeId", EmployeeId),
                new SqlParameter("@EmployeeCodeId", (object) EmployeeCodeId ?? DBNull.Value),
                new SqlParameter("@PunchTime", PunchTime),
                new SqlParameter("@PunchLocation", (object) Location ?? DBNull.Value),
                new SqlParameter("@PunchSource", (object) Source ?? DBNull.Value),
                new SqlParameter("@AttendanceStatus", (object) AttendanceStatus ?? DBNull.Value)
            };
        }
    }

    public sealed class ZohoScopeException : Exception
    {
        public ZohoScopeException(string message) : base(message) { }
    }

    /// <summary>
    /// ZohoThrottledException and ZohoBudgetException derive from this type, so catching it handles
    /// all three; ZohoScopeException stands apart.
    /// </summary>
    public class ZohoDailyLimitException : Exception
    {
        public ZohoDailyLimitException(string message) : base(message) { }
    }

    public sealed class ZohoThrottledException : ZohoDailyLimitException
    {
        public ZohoThrottledException(string message) : base(message) { }
    }

    public sealed class ZohoBudgetException : ZohoDailyLimitException
    {
        public ZohoBudgetException(string message) : base(message) { }
    }
}
