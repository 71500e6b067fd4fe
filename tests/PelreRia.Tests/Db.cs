using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Data;
using MySql.Data.MySqlClient;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreRia.Tests
{
    // Runs the tests' own setup and checks on the stand-in database that App.config names.
    internal static class Db
    {
        public static DataTable Sql(string sql, params object[] args)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i]);
                connection.Open();
                DataTable table = new DataTable();
                using (MySqlDataReader reader = command.ExecuteReader()) table.Load(reader);
                return table;
            }
        }

        // A loopback URL on a free port, for a stand-in.
        public static string LoopbackUrl()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port;
        }

        // Starts the Zoho stand-in serving dataFile on a free loopback port and puts the service's Zoho
        // settings (credentials, URLs, and the given key/value pairs) alone in the configuration table.
        public static ZohoStandIn StartZoho(string dataFile, params string[] settings)
        {
            string url = LoopbackUrl();
            Sql("DELETE FROM TA_Tbl_ZohoConfiguration");
            // A new client id each time, so no token cached by an earlier stand-in is used.
            string[] all = new[] { "Zoho_ClientId", Guid.NewGuid().ToString(), "Zoho_ClientSecret", "secret", "Zoho_RefreshToken", "token",
                "Zoho_AccountsUrl", url, "Zoho_PeopleApiUrl", url + "/api", "Zoho_ApiBaseUrl", url + "/people/api/v3",
                "Zoho_LeaveApiUrl", url + "/api/v2/leavetracker/leaves/records" }.Concat(settings).ToArray();
            for (int i = 0; i < all.Length; i += 2) Sql("INSERT INTO TA_Tbl_ZohoConfiguration VALUES (@p0, @p1)", all[i], all[i + 1]);
            ZohoStandIn zoho = new ZohoStandIn(url + "/", dataFile);
            zoho.Start();
            return zoho;
        }
    }
}
