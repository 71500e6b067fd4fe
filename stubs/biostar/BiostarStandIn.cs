// Stand-in for the Biostar API that GalneVan.GetSessionID and GetEmployeeDetailsFromBiostar call.
// Configure APIURL = "<prefix>api/", e.g. http://127.0.0.1:8092/api/.
//   POST {APIURL}login  body {"User":{"login_id":"..","password":".."}}: 200 with header bs-session-id
//        when both match the data file, otherwise 401 (no header).
//   GET  {APIURL}users  header bs-session-id from a login: 200 {"UserCollection":{"total":"<n>","rows":[users]},
//        "Response":{"code":"0","message":"Success"}}; an unknown session gets 401.
// Data file (JSON, read again on every request):
//   { "login": { "login_id": "admin", "password": "secret" },
//     "users": [ { "user_id": "1001", "name": "..", "start_datetime": "2023-04-01", "email": "..", "phone": "..",
//                  "user_title": "..", "user_custom_fields": [ { "custom_field": { "id": "1" }, "item": "Head Office" } ] } ] }
// Each user object is served as written; the import reads user_id, name, start_datetime, email, phone,
// user_title and the custom fields' item values (organisation levels, in order).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class BiostarStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile, loginPath, usersPath;
        private readonly HashSet<string> sessions = new HashSet<string>();

        public BiostarStandIn(string prefix, string dataFile)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add(prefix);
            string basePath = new Uri(prefix).AbsolutePath.TrimEnd('/') + "/api/";
            loginPath = basePath + "login";
            usersPath = basePath + "users";
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Fail(ctx.Response, 500, ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            JObject data = JObject.Parse(File.ReadAllText(dataFile));
            if (req.HttpMethod == "POST" && path == loginPath)
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                JObject user;
                try { user = JObject.Parse(body)["User"] as JObject; }
                catch (Exception) { Fail(ctx.Response, 400, "Invalid JSON"); return; }
                if (user == null || (string)user["login_id"] != (string)data["login"]["login_id"]
                    || (string)user["password"] != (string)data["login"]["password"])
                {
                    Fail(ctx.Response, 401, "Login failed"); return;
                }
                string session = Guid.NewGuid().ToString("N");
                lock (sessions) sessions.Add(session);
                ctx.Response.AddHeader("bs-session-id", session);
                Reply(ctx.Response, 200, new JObject { ["User"] = new JObject { ["user_id"] = user["login_id"] }, ["Response"] = Result("0", "Success") });
            }
            else if (req.HttpMethod == "GET" && path == usersPath)
            {
                bool known;
                lock (sessions) known = sessions.Contains(req.Headers["bs-session-id"] ?? "");
                if (!known) { Fail(ctx.Response, 401, "Login required"); return; }
                JArray users = (JArray)data["users"] ?? new JArray();
                Reply(ctx.Response, 200, new JObject
                {
                    ["UserCollection"] = new JObject { ["total"] = users.Count.ToString(), ["rows"] = users },
                    ["Response"] = Result("0", "Success")
                });
            }
            else Fail(ctx.Response, 404, "Not found");
        }

        private static JObject Result(string code, string message)
        {
            return new JObject { ["code"] = code, ["message"] = message };
        }

        private static void Fail(HttpListenerResponse response, int status, string message)
        {
            Reply(response, status, new JObject { ["Response"] = Result("1", message) });
        }

        private static void Reply(HttpListenerResponse response, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        public static void Main(string[] args)
        {
            using (var stub = new BiostarStandIn(args[0], args[1]))
            {
                stub.Start();
                Console.WriteLine("Biostar stand-in on " + args[0] + "api/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
