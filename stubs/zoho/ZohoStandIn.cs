// Stand-in for Zoho Accounts (OAuth token) and the Zoho People API, for the PelreRia service's
// Zoho classes (src/RenvelioCollectRawConsole). One HttpListener serves exactly the calls that code
// makes, built from a JSON data file that is read again on
// every request, plus the clock pushes it has accepted (kept in memory).
//
// Settings for a stand-in on http://127.0.0.1:PORT/ (any non-empty Zoho_ClientId, Zoho_ClientSecret,
// Zoho_RefreshToken):
//   Zoho_AccountsUrl  = http://127.0.0.1:PORT
//   Zoho_PeopleApiUrl = http://127.0.0.1:PORT/api
//   Zoho_ApiBaseUrl   = http://127.0.0.1:PORT/people/api/v3
//   Zoho_LeaveApiUrl  = http://127.0.0.1:PORT/api/v2/leavetracker/leaves/records
//
// Data file (see data.json). Every key is optional.
//   Dates are "yyyy-MM-dd" or "today", "today-3", "today+1"; date-times add " HH:mm" or " HH:mm:ss",
//   or are "now", "now-30" (minutes). Relative values are worked out on each request.
//   refreshToken     when set, the token call must send this refresh token.
//   employees        employee view records, served as they are by /forms/{employeeView}/records; keys
//                    used here: "Employee ID" (the Zoho id, empId), "First Name", "Last Name",
//                    "erecNo" (record number, default 100001 + position), "mapId" (for mapId pushes).
//   employeeView     view name for the employee records (default P_EmployeeView).
//   punches          {emp, in, out, location, source (default Web; "Regularization" marks a regularized
//                    punch), status (v3 attendance_status, default Present), id (v3 entry_id)}; in or
//                    out may be missing. The day is the date of in (else of out).
//   regularizations  {id, emp, date, in "HH:mm", out "HH:mm", status, reason, applied (date-time),
//                    approvedBy}.
//   wfh              {id, emp, from, to (default from), status (1 / "Approved" ...), reason}.
//   leaves           {id, emp, type, typeId, from, to, status, reason, unit (Days), applied,
//                    kind (Zoho Type, default Paid), days {"<date>": count or {count, session}};
//                    days not listed count 1}.
//   balances         {emp, typeId, type, unit (Day), booked, balance}.
//   refusePush       dates on which the clock push is refused ({"response":{"status":1,...}}).
// Keep limit and throttle words ("api limit", "rate limit", "threshold", "try after" ...) out of the
// data: the service reads short bodies holding them as a Zoho limit.
// Reads filter by what the request asks: the last `duration` minutes (latest), the date and empId
// (getAttendanceEntries, which also returns the accepted pushes), window overlap (regularization, WFH,
// leave, v3 entries), and honour the paging parameters.
// For tests: new ZohoStandIn("http://127.0.0.1:PORT/", dataFile).Start(); Requests holds "METHOD
// /path?query" of each request, Pushes each accepted push (EmpId = Zoho Employee ID, also for a mapId
// push; Day; CheckIn; CheckOut; Location; Query). Run alone: mono ZohoStandIn.exe PREFIX DATAFILE.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class ZohoStandIn : IDisposable
    {
        public sealed class Push
        {
            public string EmpId, Location, Query;
            public DateTime Day;
            public DateTime? CheckIn, CheckOut;
        }

        private sealed class Punch
        {
            public string Emp, Id, Source, Status, Location;
            public DateTime? In, Out;
            public DateTime Day { get { return (In ?? Out).Value.Date; } }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] QueryDates = { "dd-MMM-yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "MM/dd/yyyy" };
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;
        private readonly HashSet<string> _tokens = new HashSet<string>();

        /// <summary>"METHOD /path?query" of every request received; lock the list to read it while running.</summary>
        public List<string> Requests { get; } = new List<string>();
        /// <summary>Every clock push accepted; lock the list to read it while running.</summary>
        public List<Push> Pushes { get; } = new List<Push>();

        public ZohoStandIn(string prefix, string dataFile)
        {
            _listener.Prefixes.Add(prefix);
            _dataFile = dataFile;
        }

        public static void Main(string[] args)
        {
            var standIn = new ZohoStandIn(args[0], args[1]);
            standIn.Start();
            Console.WriteLine("Zoho stand-in listening on " + args[0] + ", data " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var q = request.QueryString;
            lock (Requests) Requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery);
            var status = 200;
            JToken answer;
            try
            {
                var data = JObject.Parse(File.ReadAllText(_dataFile));
                Match form;
                if (path.EndsWith("/oauth/v2/token"))
                    answer = Token(data, new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                else if (!_tokens.Contains((request.Headers["Authorization"] ?? "").Replace("Zoho-oauthtoken ", "")))
                {
                    status = 401;
                    answer = Refused(7202, "Invalid OAuth token");
                }
                else if (request.HttpMethod == "POST" && path.EndsWith("/people/api/attendance"))
                    answer = ClockPush(data, q, request.Url.Query);
                else if (path.EndsWith("/attendance/fetchLatestAttEntries"))
                    answer = Latest(data, q);
                else if (path.EndsWith("/attendance/getAttendanceEntries"))
                    answer = DayEntries(data, q);
                else if (path.EndsWith("/attendance/getRegularizationRecords"))
                    answer = Regularizations(data, q);
                else if (path.EndsWith("/attendance/wfh/requests"))
                    answer = Wfh(data, q);
                else if (path.EndsWith("/v2/leavetracker/leaves/records"))
                    answer = Leaves(data, q);
                else if (path.EndsWith("/v2/leavetracker/reports/bookedAndBalance"))
                    answer = Balances(data, q);
                else if (path.EndsWith("/v3/attendance/entries"))
                    answer = Entries(data, q);
                else if ((form = Regex.Match(path, "/forms/([^/]+)/records$")).Success
                    && Uri.UnescapeDataString(form.Groups[1].Value) == ((string)data["employeeView"] ?? "P_EmployeeView"))
                    answer = Ok(Employees(data).Skip(Int(q["sIndex"], 1) - 1).Take(Int(q["rec_limit"], 200)));
                else
                {
                    status = 404;
                    answer = Refused(7000, "No such URL in the stand-in: " + path);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = new JObject { ["message"] = ex.ToString() };
                Console.Error.WriteLine(ex);
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json;charset=UTF-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private JToken Token(JObject data, string body)
        {
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
            string refresh, client;
            form.TryGetValue("refresh_token", out refresh);
            form.TryGetValue("client_id", out client);
            var wanted = (string)data["refreshToken"];
            // Only the form body is read, and client_secret is never checked. Zoho Accounts also
            // takes these parameters in the query string, and it refuses a wrong client secret.
            if (!form.ContainsKey("grant_type") || form["grant_type"] != "refresh_token" || string.IsNullOrEmpty(client)
                || string.IsNullOrEmpty(refresh) || !string.IsNullOrEmpty(wanted) && refresh != wanted)
                return new JObject { ["error"] = "invalid_code" };
            var token = "1000." + Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return new JObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" };
        }

        private JToken ClockPush(JObject data, NameValueCollection q, string query)
        {
            var format = q["dateFormat"] ?? "yyyy-MM-dd HH:mm:ss";
            DateTime checkIn, checkOut;
            var hasIn = DateTime.TryParseExact(q["checkIn"] ?? "", format, Inv, DateTimeStyles.None, out checkIn);
            var hasOut = DateTime.TryParseExact(q["checkOut"] ?? "", format, Inv, DateTimeStyles.None, out checkOut);
            var employee = Employees(data).FirstOrDefault(e => q["empId"] != null ? (string)e["Employee ID"] == q["empId"]
                : q["mapId"] != null && (string)e["mapId"] == q["mapId"]);
            if (employee == null) return Refused(7012, "Invalid employee");
            if (!hasIn && !hasOut || q["checkIn"] != null && !hasIn || q["checkOut"] != null && !hasOut)
                return Refused(7011, "Invalid check-in or check-out time for the date format " + format);
            var push = new Push { EmpId = (string)employee["Employee ID"], Location = q["location"], Query = query };
            push.CheckIn = hasIn ? checkIn : (DateTime?)null;
            push.CheckOut = hasOut ? checkOut : (DateTime?)null;
            var refused = new HashSet<DateTime>(Items(data, "refusePush").Select(d => When((string)d).Date));
            if (refused.Contains((push.CheckIn ?? checkOut).Date) || hasOut && refused.Contains(checkOut.Date))
                return Refused(7012, "Attendance cannot be changed for this date");
            lock (Pushes)
            {
                // A check-out alone joins the day of the latest open check-in of the last 24 hours (night shifts).
                var open = hasIn ? null : Pushes.LastOrDefault(p => p.EmpId == push.EmpId && p.CheckIn.HasValue
                    && p.CheckIn <= checkOut && p.CheckIn > checkOut.AddDays(-1));
                push.Day = open != null ? open.Day : (push.CheckIn ?? checkOut).Date;
                Pushes.Add(push);
                return Ok(new[] { new JObject { ["tsId"] = "T-" + Pushes.Count } });
            }
        }

        private static JToken Latest(JObject data, NameValueCollection q)
        {
            var now = DateTime.Now;
            var since = now.AddMinutes(-Int(q["duration"], 5));
            var format = q["dateTimeFormat"] ?? "dd-MM-yyyy HH:mm:ss";
            Func<DateTime?, bool> inWindow = t => t.HasValue && t > since && t <= now;
            var result = new JArray();
            foreach (var employee in Punches(data).Where(p => inWindow(p.In) || inWindow(p.Out)).GroupBy(p => p.Emp))
            {
                var days = new JObject();
                foreach (var p in employee)
                {
                    var key = p.Day.ToString("dd-MM-yyyy", Inv);
                    var day = (JObject)(days[key] ?? (days[key] = new JObject()));
                    var list = IsReg(p) ? "attRegEntries" : "attEntries";
                    var pair = new JObject();
                    if (inWindow(p.In)) { pair["checkInTime"] = p.In.Value.ToString(format, Inv); pair["checkInLocation"] = p.Location; }
                    if (inWindow(p.Out)) { pair["checkOutTime"] = p.Out.Value.ToString(format, Inv); pair["checkOutLocation"] = p.Location; }
                    ((JArray)(day[list] ?? (day[list] = new JArray()))).Add(pair);
                }
                var emp = Employee(data, employee.Key);
                result.Add(new JObject { ["employeeId"] = employee.Key, ["erecNo"] = Erec(data, emp), ["name"] = Name(emp), ["entries"] = new JArray(days) });
            }
            return Ok(result);
        }

        private JToken DayEntries(JObject data, NameValueCollection q)
        {
            var day = QueryDate(q["date"], q["dateFormat"]);
            var emp = q["empId"];
            Func<DateTime?, string> text = t => t.HasValue ? t.Value.ToString("dd-MMM-yyyy - hh:mm tt", Inv) : "-";
            var entries = new JArray(Punches(data).Where(p => p.Emp == emp && p.Day == day).Select(p => new JObject
            {
                ["checkIn"] = text(p.In), ["checkOut"] = text(p.Out), ["sourceOfPunchIn"] = p.In.HasValue ? p.Source : "-",
                ["sourceOfPunchOut"] = p.Out.HasValue ? p.Source : "-", ["checkIn_Location"] = p.Location ?? "-", ["checkOut_Location"] = p.Location ?? "-"
            }));
            lock (Pushes)
                foreach (var p in Pushes.Where(p => p.EmpId == emp && p.Day == day))
                    entries.Add(new JObject
                    {
                        ["checkIn"] = text(p.CheckIn), ["checkOut"] = text(p.CheckOut), ["sourceOfPunchIn"] = p.CheckIn.HasValue ? "API" : "-",
                        ["sourceOfPunchOut"] = p.CheckOut.HasValue ? "API" : "-", ["checkIn_Location"] = p.Location ?? "-", ["checkOut_Location"] = p.Location ?? "-"
                    });
            return new JObject { ["entries"] = entries };
        }

        private static JToken Regularizations(JObject data, NameValueCollection q)
        {
            var format = q["dateFormat"] ?? "dd-MMM-yyyy";
            var from = QueryDate(q["fromdate"], format);
            var to = QueryDate(q["todate"], format);
            var records = Items(data, "regularizations").Where(r => When((string)r["date"]) >= from && When((string)r["date"]) <= to).Select(r =>
            {
                var date = When((string)r["date"]);
                TimeSpan checkIn, checkOut;
                var hasIn = TimeSpan.TryParse((string)r["in"] ?? "", Inv, out checkIn);
                var hasOut = TimeSpan.TryParse((string)r["out"] ?? "", Inv, out checkOut);
                var detail = new JObject { ["date"] = date.ToString(format, Inv), ["reason"] = r["reason"], ["indApprovalStatus"] = r["status"] };
                if (hasIn) detail["newCheckInTime"] = (string)r["in"];
                if (hasOut) detail["newCheckOutTime"] = (string)r["out"];
                if (hasIn && hasOut)
                    detail["newTotalHours"] = ((int)(checkOut - checkIn + (checkOut <= checkIn ? TimeSpan.FromDays(1) : TimeSpan.Zero)).TotalSeconds).ToString(Inv);
                var record = new JObject
                {
                    ["employeeId"] = r["emp"], ["employeeName"] = Name(Employee(data, (string)r["emp"])), ["recordId"] = r["id"],
                    ["approvalStatus"] = r["status"], ["addedTime"] = When((string)r["applied"] ?? (string)r["date"]).ToString("dd-MMM-yyyy HH:mm:ss", Inv),
                    ["regDetails"] = new JArray(detail)
                };
                if (r["approvedBy"] != null) record["approvedBy"] = r["approvedBy"];
                return record;
            });
            return Ok(records.Skip(Int(q["startIndex"], 1) - 1).Take(200));
        }

        private static JToken Wfh(JObject data, NameValueCollection q)
        {
            var from = QueryDate(q["sDate"], null);
            var to = QueryDate(q["eDate"], null);
            var records = Items(data, "wfh").Where(r => When((string)r["from"]) <= to && When((string)r["to"] ?? (string)r["from"]) >= from)
                .Select(r => new JObject
                {
                    ["recordId"] = r["id"], ["employeeId"] = r["emp"], ["employeeName"] = Name(Employee(data, (string)r["emp"])),
                    ["fromDate"] = When((string)r["from"]).ToString("dd-MMM-yyyy", Inv),
                    ["toDate"] = When((string)r["to"] ?? (string)r["from"]).ToString("dd-MMM-yyyy", Inv),
                    ["approvalStatus"] = r["status"], ["reason"] = r["reason"]
                });
            return Ok(records.Skip(Int(q["startIndex"], 0)));
        }

        private static JToken Leaves(JObject data, NameValueCollection q)
        {
            var format = q["dateFormat"] ?? "yyyy-MM-dd";
            var from = QueryDate(q["from"], format);
            var to = QueryDate(q["to"], format);
            var page = Items(data, "leaves").Where(r => When((string)r["from"]) <= to && When((string)r["to"] ?? (string)r["from"]) >= from)
                .Skip(Int(q["startIndex"], 0)).Take(q["limit"] != null ? Int(q["limit"], 200) : int.MaxValue);
            var records = new JObject();
            foreach (var r in page)
            {
                var first = When((string)r["from"]);
                var last = When((string)r["to"] ?? (string)r["from"]);
                var days = new JObject();
                for (var d = first; d <= last; d = d.AddDays(1)) days[d.ToString(format, Inv)] = new JObject { ["LeaveCount"] = "1", ["Session"] = "0" };
                foreach (var p in (r["days"] as JObject ?? new JObject()).Properties())
                    days[When(p.Name).ToString(format, Inv)] = new JObject
                    {
                        ["LeaveCount"] = Convert.ToString(p.Value.Type == JTokenType.Object ? p.Value["count"] : p.Value, Inv),
                        ["Session"] = Convert.ToString((p.Value.Type == JTokenType.Object ? p.Value["session"] : null) ?? new JValue(0), Inv)
                    };
                records[(string)r["id"]] = new JObject
                {
                    ["EmployeeId"] = r["emp"], ["Employee"] = Name(Employee(data, (string)r["emp"])), ["Leavetype"] = r["type"],
                    ["Leavetype.ID"] = r["typeId"], ["Type"] = r["kind"] ?? "Paid", ["Unit"] = r["unit"] ?? "Days",
                    ["From"] = first.ToString(format, Inv), ["To"] = last.ToString(format, Inv), ["ApprovalStatus"] = r["status"],
                    ["Reason"] = r["reason"], ["DateOfRequest"] = When((string)r["applied"] ?? (string)r["from"]).ToString(format, Inv), ["Days"] = days
                };
            }
            return new JObject { ["records"] = records };
        }

        private static JToken Balances(JObject data, NameValueCollection q)
        {
            var types = new JObject();
            var report = new JObject();
            foreach (var employee in Items(data, "balances").GroupBy(b => (string)b["emp"]).Skip(Int(q["startIndex"], 0)).Take(30))
            {
                var emp = Employee(data, employee.Key);
                var row = new JObject { ["employee"] = new JObject { ["id"] = employee.Key, ["name"] = Name(emp) } };
                foreach (var b in employee)
                {
                    types[(string)b["typeId"]] = new JObject { ["name"] = b["type"], ["unit"] = b["unit"] ?? "Day" };
                    row[(string)b["typeId"]] = new JObject { ["booked"] = b["booked"], ["balance"] = b["balance"] };
                }
                row["totals"] = new JObject { ["booked"] = employee.Sum(b => (decimal?)b["booked"] ?? 0) };
                report[Erec(data, emp)] = row;
            }
            return new JObject { ["leavetypes"] = types, ["report"] = report };
        }

        private static JToken Entries(JObject data, NameValueCollection q)
        {
            var from = QueryDate(q["from_date"], null);
            var to = QueryDate(q["to_date"], null);
            var i = 0;
            var entries = Punches(data).Select(p => new { p, id = "E-" + ++i }).Where(x => x.p.Day >= from && x.p.Day <= to)
                .GroupBy(x => x.p.Emp).Skip(Int(q["offset"], 0)).SelectMany(g => g).Select(x =>
                {
                    Func<DateTime?, JObject> punch = t => new JObject { ["punch"] = t.Value.ToString("dd-MMM-yyyy HH:mm:ss", Inv),
                        ["source"] = x.p.Source, ["location"] = new JObject { ["name"] = x.p.Location } };
                    var entry = new JObject
                    {
                        ["entry_id"] = x.p.Id ?? x.id, ["employee"] = new JObject { ["id"] = x.p.Emp, ["name"] = Name(Employee(data, x.p.Emp)) },
                        ["origin_day"] = x.p.Day.ToString("dd-MMM-yyyy", Inv), ["attendance_status"] = x.p.Status
                    };
                    if (x.p.In.HasValue) entry["punch_in"] = punch(x.p.In);
                    if (x.p.Out.HasValue) entry["punch_out"] = punch(x.p.Out);
                    return entry;
                });
            return new JObject { ["status"] = "success", ["data"] = new JArray(entries) };
        }

        private static JObject Ok(IEnumerable<JToken> result)
        {
            return new JObject { ["response"] = new JObject { ["status"] = 0, ["message"] = "Success", ["result"] = new JArray(result.Cast<object>().ToArray()) } };
        }

        private static JObject Refused(int code, string message)
        {
            return new JObject { ["response"] = new JObject { ["status"] = 1, ["message"] = "Error",
                ["errors"] = new JObject { ["code"] = code, ["message"] = message } } };
        }

        private static IEnumerable<JToken> Items(JObject data, string key)
        {
            return data[key] as JArray ?? new JArray();
        }

        private static IEnumerable<JObject> Employees(JObject data)
        {
            return Items(data, "employees").OfType<JObject>();
        }

        private static JObject Employee(JObject data, string id)
        {
            return Employees(data).FirstOrDefault(e => (string)e["Employee ID"] == id);
        }

        private static string Name(JObject employee)
        {
            return employee == null ? null : ((string)employee["First Name"] + " " + (string)employee["Last Name"]).Trim();
        }

        private static string Erec(JObject data, JObject employee)
        {
            return (string)employee?["erecNo"] ?? (100001 + Employees(data).ToList().IndexOf(employee)).ToString(Inv);
        }

        private static bool IsReg(Punch p)
        {
            return p.Source.IndexOf("regulari", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static IEnumerable<Punch> Punches(JObject data)
        {
            return Items(data, "punches").Select(p => new Punch
            {
                Emp = (string)p["emp"], Id = (string)p["id"], Source = (string)p["source"] ?? "Web", Status = (string)p["status"] ?? "Present",
                Location = (string)p["location"], In = p["in"] != null ? When((string)p["in"]) : (DateTime?)null,
                Out = p["out"] != null ? When((string)p["out"]) : (DateTime?)null
            }).Where(p => p.In.HasValue || p.Out.HasValue);
        }

        /// <summary>"yyyy-MM-dd[ HH:mm[:ss]]", "today[+-N][ HH:mm[:ss]]" or "now[+-N minutes]".</summary>
        private static DateTime When(string text)
        {
            var now = Regex.Match(text.Trim(), @"^now([+-]\d+)?$");
            if (now.Success)
                return DateTime.Today.Add(TimeSpan.FromSeconds((int)DateTime.Now.TimeOfDay.TotalSeconds)).AddMinutes(now.Groups[1].Success ? int.Parse(now.Groups[1].Value, Inv) : 0);
            var m = Regex.Match(text.Trim(), @"^today([+-]\d+)?\s*(.*)$");
            if (!m.Success)
                return DateTime.ParseExact(text.Trim(), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss" }, Inv, DateTimeStyles.None);
            var day = DateTime.Today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value, Inv) : 0);
            return m.Groups[2].Value.Length == 0 ? day : day + TimeSpan.Parse(m.Groups[2].Value, Inv);
        }

        private static DateTime QueryDate(string text, string format)
        {
            return DateTime.ParseExact(text, format == null ? QueryDates : new[] { format }.Concat(QueryDates).ToArray(), Inv, DateTimeStyles.None);
        }

        private static int Int(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, Inv, out value) ? value : fallback;
        }
    }
}
