/*
 * Turns Zoho regularization and work-from-home records into SQL parameters, and logs each Zoho API
 * call through the Execute delegate. Before a log row is written, a successful JSON answer is
 * searched for the distinct employee ids it carries. CountRecords picks its list through the same
 * ListNames order and FindList search, so the count and the ids are read from the same place. A
 * small locked snapshot passes a date range and an id set from a publisher to one taker.
 */
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvelioCollectRawConsole
{
    // ---------------------------------------------------------------------
    // Models
    // ---------------------------------------------------------------------
    public sealed class ZohoRegularizationStatus
    {
        public string DetailId { get; set; }
        public string RecordId { get; set; }
        public string EmployeeId { get; set; }
        public DateTime Date { get; set; }
        public string ApprovalStatus { get; set; }
        public string EmployeeName { get; set; }
        public string EmployeeCodeId { get; set; }
        public DateTime? CheckIn { get; set; }
        public DateTime? CheckOut { get; set; }
        public string Hours { get; set; }
        public string Reason { get; set; }
        public string RecordStatus { get; set; }
        public DateTime? AppliedOn { get; set; }
        public string ApprovedBy { get; set; }
        public string RawData { get; set; }

        /// <summary>
        /// Only the five key columns are sent, and the date is cut to midnight. Unlike
        /// ToRequestSqlParameters, null strings here are not mapped to DBNull.
        /// </summary>
        public SqlParameter[] ToSqlParameters()
        {
            return new[]
            {
                new SqlParameter("@DetailId",         DetailId),
                new SqlParameter("@RecordId",         RecordId),
                new SqlParameter("@EmployeeId",       EmployeeId),
                new SqlParameter("@Date",             Date.Date),
                new SqlParameter("@ApprovalStatus",   ApprovalStatus)
            };
        }

        public SqlParameter[] ToRequestSqlParameters()
        {
            return new[]
            {
                new SqlParameter("@DetailId",       DetailId),
                new SqlParameter("@RecordId",       RecordId),
                new SqlParameter("@ZohoEmployeeId", EmployeeId),
                new SqlParameter("@EmployeeCodeId", EmployeeCodeId == null ? (object)DBNull.Value : EmployeeCodeId),
                new SqlParameter("@EmployeeName",   EmployeeName == null ? (object)DBNull.Value : EmployeeName),
                new SqlParameter("@RegDate",        Date.Date),
                new SqlParameter("@CheckIn",        CheckIn == null ? (object)DBNull.Value : CheckIn),
                new SqlParameter("@CheckOut",       CheckOut == null ? (object)DBNull.Value : CheckOut),
                new SqlParameter("@Hours",          Hours == null ? (object)DBNull.Value : Hours),
                new SqlParameter("@Reason",         Reason == null ? (object)DBNull.Value : Reason),
                new SqlParameter("@DayStatus",      ApprovalStatus),
                new SqlParameter("@RecordStatus",   RecordStatus == null ? (object)DBNull.Value : RecordStatus),
                new SqlParameter("@AppliedOn",      AppliedOn == null ? (object)DBNull.Value : AppliedOn),
                new SqlParameter("@ApprovedBy",     ApprovedBy == null ? (object)DBNull.Value : ApprovedBy),
                new SqlParameter("@RawData",        RawData == null ? (object)DBNull.Value : RawData),
            };
        }
    }

    public sealed class ZohoWfhRequest
    {
        public string RecordId { get; set; }
        public string EmployeeId { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string Reason { get; set; }
        public string ApprovalStatus { get; set; }

        /// <summary>
        /// Both ends of the range are cut to midnight. Only Reason is mapped to DBNull when null.
        /// </summary>
        public SqlParameter[] ToSqlParameters()
        {
            return new[]
            {
                new SqlParameter("@ZohoRecordId", RecordId),
                new SqlParameter("@EmployeeId", EmployeeId),
                new SqlParameter("@FromDate", FromDate.Date),
                new SqlParameter("@ToDate", ToDate.Date),
                new SqlParameter("@Reason", Reason == null ? (object)DBNull.Value : Reason),
                new SqlParameter("@ApprovalStatus", ApprovalStatus)
            };
        }
    }

    // Writes one row per Zoho API call to the call log. Execute runs a stored procedure with its
    // parameters; while it is not set nothing is logged.
    public static class ZohoApiCallLog
    {
        /// <summary>
        /// Takes a procedure name and positional values and returns the result table. UsedToday
        /// reads the same delegate to ask for today's call count.
        /// </summary>
        public static Func<string, object[], System.Data.DataTable> Execute;
        private static bool _off;                       // flipped once the procedure is known missing
        private static bool _noEmployeeIds;             // the procedure call does not take the employee ids

        public static void Write(string source, string method, string url, int? httpStatus, string result,
            int? records, long durationMs, string message, string answer = null)
        {
            // Read once into a local, so the null check and the calls below use the same delegate
            // even if Execute is changed meanwhile.
            Func<string, object[], System.Data.DataTable> execute = Execute;
            if (execute == null || _off) return;
            // Employee ids only from a successful answer, and only while the extra parameter is accepted.
            string employees = null;
            if (answer != null && _noEmployeeIds == false && result == "OK")
            {
                // A failure while extracting ids is swallowed, so the row is still written, just
                // without ids.
                try { employees = EmployeeIds(url, answer); }
                catch (Exception) { employees = null; }
            }
            // Nine values in a fixed order. The second is the endpoint id from ApiKey: for
            // example, "/api/a/b?x=1" gives "a/b". Duration is clamped: 3,000,000,000 ms is sent
            // as int.MaxValue. The url is cut to 1000 characters and the message to 400.
            var parameters = new object[] { source, ZohoApiLimit.ApiKey(url), method, httpStatus,
                result, records, (int)Math.Min(int.MaxValue, durationMs),
                Cut(url, 1000), Cut(message, 400) };
            // Any failure here is swallowed, so logging never breaks the Zoho call itself. Only a
            // message naming the procedure turns logging off for the rest of the process.
            try
            {
                if (employees == null)
                {
                    execute("Proc_TA_ZohoApiCallLogInsert", parameters);
                }
                else
                {
                    // The ids go in a copy one slot longer, so the original nine-value array stays
                    // intact for the fallback call.
                    var withEmployees = new object[parameters.Length + 1];
                    parameters.CopyTo(withEmployees, 0);
                    withEmployees[parameters.Length] = employees;
                    try { execute("Proc_TA_ZohoApiCallLogInsert", withEmployees); }
                    catch (ArgumentException)   // the extra parameter is not accepted
                    {
                        // After the first ArgumentException, later calls skip id extraction
                        // entirely. If the retry without ids throws too, the outer catch handles
                        // it.
                        _noEmployeeIds = true;
                        execute("Proc_TA_ZohoApiCallLogInsert", parameters);
                    }
                }
            }
            catch (Exception ex)
            {
                // Before the schema is deployed the procedure does not exist - stop asking, once.
                if (ex.Message.IndexOf("Proc_TA_ZohoApiCallLogInsert", System.StringComparison.OrdinalIgnoreCase) >= 0) _off = true;
            }
        }

        /// <summary>
        /// Order matters: the first field that yields a non-empty scalar wins. An "Employee" field
        /// holding an object yields nothing here, so it falls through to the employee-object check
        /// in EmployeeOf.
        /// </summary>
        private static readonly string[] EmployeeFields = { "employeeId", "empId", "employee_id", "Employee ID",
            "EmployeeID", "Employee_ID", "erecno", "employeeErecno", "EmpID", "Emp ID", "Employee" };
        /// <summary>
        /// Priority order for picking the list. Both EmployeeIds and CountRecords walk it front to
        /// back.
        /// </summary>
        private static readonly string[] ListNames = { "records", "report", "entries", "result", "data" };

        // The distinct employee ids a successful answer carries, "|"-joined.
        // Ids: the employee* fields, an "employee" object that carries id/zoho_id/erecno,
        // or the keys of a dictionary of records keyed by employee.
        public static string EmployeeIds(string url, string body)
        {
            // Returns null for a blank or unparsable body, and also when no id is found.
            if (string.IsNullOrWhiteSpace(body)) return null;
            Newtonsoft.Json.Linq.JToken root;
            try { root = Newtonsoft.Json.Linq.JToken.Parse(body); }
            catch (Exception) { return null; }
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A top-level array is used as the list directly, with no search.
            Newtonsoft.Json.Linq.JToken list = root as Newtonsoft.Json.Linq.JArray;
            bool attendance = ZohoApiLimit.ApiKey(url).IndexOf("getAttendanceEntries", StringComparison.OrdinalIgnoreCase) >= 0;
            List<Newtonsoft.Json.Linq.JToken> items;
            if (list == null)
            {
                // "report" is checked first, as an object keyed by employee. Each property is one
                // employee. For example, {"report":{"E1":{}}} has no employee.id, so "E1" is
                // taken.
                var byEmployee = FindList(root, "report", 0, attendance);
                if (byEmployee is Newtonsoft.Json.Linq.JObject)
                {
                    foreach (var pair in ((Newtonsoft.Json.Linq.JObject)byEmployee).Properties())
                    {
                        var employee = pair.Value is Newtonsoft.Json.Linq.JObject ? ((Newtonsoft.Json.Linq.JObject)pair.Value)["employee"] as Newtonsoft.Json.Linq.JObject : null;
                        AddId(ids, employee == null ? null : Text(employee["id"]));
                        if (employee == null || Text(employee["id"]) == null) AddId(ids, pair.Name);
                    }
                    return Join(ids);
                }
                // The same list picker CountRecords uses, so the two agree.
                foreach (var name in ListNames) { list = FindList(root, name, 0, attendance); if (list != null) break; }
                // Last resort: the first array holding any object, found anywhere within the depth
                // limit.
                if (list == null) list = FirstObjectArray(root, 0);
            }
            items = new List<Newtonsoft.Json.Linq.JToken>();
            // For an object list, each property value is one record and the keys are ignored.
            if (list != null && list is Newtonsoft.Json.Linq.JObject)
                foreach (var pair in ((Newtonsoft.Json.Linq.JObject)list).Properties()) items.Add(pair.Value);
            else if (list != null && list is Newtonsoft.Json.Linq.JArray)
                items.AddRange((Newtonsoft.Json.Linq.JArray)list);
            // The check runs after each add, so at most 2000 distinct ids are kept.
            foreach (var item in items) { AddId(ids, EmployeeOf(item, 0)); if (ids.Count >= 2000) break; }
            return Join(ids);
        }

        /// <summary>
        /// Tries three sources in order: the named employee fields, then an "employee" object's id,
        /// zoho_id or erecno, then a lone wrapper property. The depth above 2 stops wrappers nested
        /// without end.
        /// </summary>
        private static string EmployeeOf(Newtonsoft.Json.Linq.JToken item, int depth)
        {
            if (depth > 2) return null;
            var array = item as Newtonsoft.Json.Linq.JArray;
            // Only the first element of a wrapping array is read.
            if (array != null) return array.Count > 0 ? EmployeeOf(array[0], depth + 1) : null;   // one wrapper level
            var record = item as Newtonsoft.Json.Linq.JObject;
            if (record == null) return null;
            foreach (var name in EmployeeFields)
            {
                var token = record[name];
                // The JObject indexer matches names case-sensitively, so a case-insensitive scan
                // is the fallback when the exact name is missing.
                if (token == null)
                    foreach (var pair in record.Properties())
                        if (string.Equals(pair.Name, name, StringComparison.OrdinalIgnoreCase)) { token = pair.Value; break; }
                var id = Text(token);
                if (id != null) return id;
            }
            var employee = record["employee"] as Newtonsoft.Json.Linq.JObject;
            if (employee != null)
            {
                var id = Text(employee["id"]) ?? Text(employee["zoho_id"]) ?? Text(employee["erecno"]);
                if (id != null) return id;
            }
            // A record with one property holding an array or object is treated as a wrapper and
            // opened one level deeper.
            if (record.Count == 1)       // dictionary of records keyed by employee
                foreach (var pair in record.Properties())
                    if (pair.Value is Newtonsoft.Json.Linq.JArray || pair.Value is Newtonsoft.Json.Linq.JObject)
                        return EmployeeOf(pair.Value, depth + 1);
            return null;
        }

        /// <summary>
        /// Only scalar values count. Null, objects, arrays and whitespace-only text give null.
        /// Numbers come back as their ToString text.
        /// </summary>
        private static string Text(Newtonsoft.Json.Linq.JToken token)
        {
            if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null
                || token is Newtonsoft.Json.Linq.JObject || token is Newtonsoft.Json.Linq.JArray) return null;
            var text = token.ToString().Trim();
            return text.Length == 0 ? null : text;
        }

        private static void AddId(HashSet<string> ids, string id)
        {
            if (id == null) return;
            // "|" is the separator in Join, so it is replaced with a space. Ids are capped at 100
            // characters, and because the set ignores case, "ab" and "AB" count once.
            id = id.Replace("|", " ").Trim();
            if (id.Length > 100) id = id.Substring(0, 100);
            if (id.Length > 0) ids.Add(id);
        }

        private static string Join(HashSet<string> ids)
        {
            // No ids gives null rather than an empty string, so Write sends no extra parameter.
            return ids.Count == 0 ? null : string.Join("|", ids);
        }

        // How many records the answer carried: a top-level array, the first list found under
        // records/report/entries/result/data, or else the first array of objects anywhere.
        public static int? CountRecords(string url, string body)
        {
            // Gives null only for a blank or unparsable body. When no list is found the answer is
            // 0.
            if (string.IsNullOrWhiteSpace(body)) return null;
            Newtonsoft.Json.Linq.JToken root;
            try { root = Newtonsoft.Json.Linq.JToken.Parse(body); }
            catch (Exception) { return null; }
            if (root is Newtonsoft.Json.Linq.JArray) return ((Newtonsoft.Json.Linq.JArray)root).Count;
            bool attendance = ZohoApiLimit.ApiKey(url).IndexOf("getAttendanceEntries", StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (var name in ListNames)
            {
                var list = FindList(root, name, 0, attendance);
                if (list is Newtonsoft.Json.Linq.JArray) return ((Newtonsoft.Json.Linq.JArray)list).Count;
                // A dictionary of records counts its properties, one per record.
                if (list is Newtonsoft.Json.Linq.JObject) return ((Newtonsoft.Json.Linq.JObject)list).Count;
            }
            var whole = FirstObjectArray(root, 0);
            return whole == null ? 0 : whole.Count;
        }

        // Depth-first search for the property name. intoArrays steps into the first element of an
        // array on the way (getAttendanceEntries wraps its answer in one).
        private static Newtonsoft.Json.Linq.JToken FindList(Newtonsoft.Json.Linq.JToken token, string name, int depth, bool intoArrays)
        {
            // The search goes at most four levels deep. With intoArrays set, each level steps into
            // element 0 of an array, and only element 0.
            if (depth > 4) return null;
            if (intoArrays && token is Newtonsoft.Json.Linq.JArray && ((Newtonsoft.Json.Linq.JArray)token).Count > 0)
                token = ((Newtonsoft.Json.Linq.JArray)token)[0];
            var obj = token as Newtonsoft.Json.Linq.JObject;
            if (obj == null) return null;
            var child = obj[name];
            // An array matches under any name. An object matches only under "records" or "report".
            if (child is Newtonsoft.Json.Linq.JArray) return child;
            // Under "records" or "report" an object value (a dictionary of records) is the answer too.
            if (child is Newtonsoft.Json.Linq.JObject && (name == "records" || name == "report")) return child;
            // The direct child is checked before any descent. After that, the whole subtree of an
            // earlier property is searched before a later one, so a deep match in the first
            // property beats a shallow one in the second.
            foreach (var pair in obj.Properties())
            {
                var found = FindList(pair.Value, name, depth + 1, intoArrays);
                if (found != null) return found;
            }
            return null;
        }

        // The first array of objects anywhere under the token - the last resort when the body is a
        // list with a name that is not expected.
        private static Newtonsoft.Json.Linq.JArray FirstObjectArray(Newtonsoft.Json.Linq.JToken token, int depth)
        {
            // An array qualifies if any element is an object. Arrays are never searched inside, so
            // a matching array nested in another array is not found.
            var array = token as Newtonsoft.Json.Linq.JArray;
            if (array != null)
            {
                foreach (var item in array)
                    if (item.Type == Newtonsoft.Json.Linq.JTokenType.Object) return array;
                return null;
            }
            var obj = token as Newtonsoft.Json.Linq.JObject;
            if (obj == null || depth > 4) return null;
            foreach (var pair in obj.Properties())
            {
                var found = FirstObjectArray(pair.Value, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Plain truncation. Null stays null.
        /// </summary>
        private static string Cut(string text, int max)
        {
            if (text == null) return null;
            return text.Length <= max ? text : text.Substring(0, max);
        }
    }

    // A date range and a set of ids published by one part of the service and taken once by another.
    // Empty until something publishes.
    public static class ZohoLeaveApiSnapshot
    {
        private static readonly object Gate = new object();
        private static DateTime _from, _to;
        private static string[] _ids;

        /// <summary>
        /// The ids are copied into a new array, so later changes to the caller's sequence do not
        /// reach the snapshot. A second Publish before TryTake replaces the first.
        /// </summary>
        public static void Publish(DateTime from, DateTime to, IEnumerable<string> ids)
        {
            lock (Gate) { _from = from; _to = to; _ids = new List<string>(ids).ToArray(); }
        }

        // Consumed by the first reader: one snapshot is taken once.
        public static bool TryTake(out DateTime from, out DateTime to, out string[] ids)
        {
            lock (Gate)
            {
                // Only the ids are cleared. A later call gets the old dates with null ids and
                // false. A published empty set is consumed and also gives false.
                from = _from; to = _to; ids = _ids; _ids = null;
                return ids != null && ids.Length > 0;
            }
        }
    }
}
