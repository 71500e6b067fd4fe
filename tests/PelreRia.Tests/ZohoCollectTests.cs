/*
 * Checks the Zoho part of the collection cycle against a local HTTP server started by
 * Db.StartZoho, which serves a JSON file of employees, punches, regularizations and WFH requests.
 * Punches of employees whose ZohoEmployeeId matches become TA_RawData rows on device ZOHO and are
 * audited. Regularizations and WFH requests are saved under the local employee code. Employee sync
 * links an existing employee and can create a missing one. Each test runs Clean before its setup
 * and again in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;
using Xunit;

namespace PelreRia.Tests
{
    // Zoho punches collected into raw punches, and the employee master from Zoho.
    public class ZohoCollectTests
    {
        /// <summary>
        /// Removes every Zoho setting, the ZOHO-device raw punches, the Zoho audit, log,
        /// regularization and WFH tables, and all rows of the test employee codes, so the tests
        /// neither see nor leave each other's data.
        /// </summary>
        private const string Clean = "DELETE FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey LIKE 'Zoho%';"
            + "DELETE FROM TA_RawData WHERE Clk_DeviceId = 'ZOHO'; DELETE FROM TA_Tbl_ZohoPunchAudit; DELETE FROM TA_Tbl_ZohoApiCallLog;"
            + "DELETE FROM TA_Tbl_ZohoRegularization; DELETE FROM TA_Tbl_ZohoWfhRequest;"
            + "DELETE FROM TA_ClockDetails WHERE Clk_EmpId IN ('77001', '77002', '77003');"
            + "DELETE FROM TA_ProcessedData WHERE Employee_Code_Id IN ('77001', '77002', '77003');"
            + "DELETE FROM TA_ImportMasterData WHERE Employee_Code = '77003';"
            + "DELETE FROM TA_Employee WHERE Employee_Code_Id IN ('77001', '77002', '77003', 'EM1177002');";

        // Runs one cycle with Zoho on and the stand-in serving the data, with more settings as key/value pairs.
        private static void RunCycle(string data, params string[] settings)
        {
            // Each "now-N" becomes the local time N minutes earlier, to the minute, so at 10:00
            // "now-40" is written as 09:20 of today. The temporary file is deleted only after the
            // using block has disposed the server.
            string file = Path.GetTempFileName();
            // Fixed times, so that the live and the history read see the same minute.
            File.WriteAllText(file, Regex.Replace(data, @"now-(\d+)", m => DateTime.Now.AddMinutes(-int.Parse(m.Groups[1].Value)).ToString("yyyy-MM-dd HH:mm")));
            // Removes any ZohoEmployeeLastSync.txt left in the base directory by an earlier run,
            // so each cycle starts without it.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZohoEmployeeLastSync.txt"));
            // Zoho_Enabled true is inserted first, followed by the test's own key/value pairs in
            // order.
            using (ZohoStandIn zoho = Db.StartZoho(file, new[] { "Zoho_Enabled", "true" }.Concat(settings).ToArray()))
            {
                new GalneVan().RunCollectionCycle();
            }
            File.Delete(file);
        }

        [Fact]
        public void ZohoPunchesOfMappedEmployeesBecomeRawPunches()
        {
            Db.Sql(Clean + "INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Emp_FirstName, Emp_LastName, ZohoEmployeeId) VALUES"
                + "('77001', '77001', 'Alice', 'Example', 'ZC0177001'), ('77002', '77002', 'Bob', 'Example', 'ZC0177002')");
            try
            {
                // ZC0177999 is listed by Zoho but linked to no TA_Employee row, so its punch must
                // give no raw punch.
                RunCycle(@"{""employees"": [{""Employee ID"": ""ZC0177999"", ""First Name"": ""Zed"", ""Last Name"": ""Unknown""}],
                    ""punches"": [{""emp"": ""ZC0177001"", ""in"": ""now-40"", ""out"": ""now-10""}, {""emp"": ""ZC0177002"", ""in"": ""now-30""},
                      {""emp"": ""ZC0177999"", ""in"": ""now-20""}],
                    ""regularizations"": [{""id"": ""R-1"", ""emp"": ""ZC0177002"", ""date"": ""today-2"", ""in"": ""09:00"", ""out"": ""17:30"", ""status"": ""Approved""}],
                    ""wfh"": [{""id"": ""W-1"", ""emp"": ""ZC0177001"", ""from"": ""today-3"", ""status"": 1}]}");

                // 77001 has an in and an out and gets 2 rows, while 77002 has only an in and gets
                // 1. No card appears for the unmapped ZC0177999.
                Assert.Equal("77001:2 77002:1", Db.Sql("SELECT GROUP_CONCAT(CONCAT(Clk_CardId, ':', n) ORDER BY Clk_CardId SEPARATOR ' ') FROM"
                    + " (SELECT Clk_CardId, COUNT(*) n FROM TA_RawData WHERE Clk_DeviceId = 'ZOHO' GROUP BY Clk_CardId) r").Rows[0][0]);
                // The live read keeps the seconds, the history read does not: both audits are kept.
                Assert.Equal(3L, Db.Sql("SELECT COUNT(DISTINCT EmployeeCodeId, PunchType, DATE_FORMAT(PunchTime, '%Y%m%d%H%i'))"
                    + " FROM TA_Tbl_ZohoPunchAudit WHERE EmployeeId <> 'ZC0177999'").Rows[0][0]);
                // The regularization is saved under the local code 77002, found from ZC0177002,
                // and not under the Zoho id.
                Assert.Equal("77002", Db.Sql("SELECT EmployeeCodeId FROM TA_Tbl_ZohoRegularization WHERE RecordId = 'R-1'").Rows[0][0]);
                // The WFH request with numeric status 1 must be saved as Approved, with EmployeeId
                // holding the local code 77001.
                Assert.Equal("77001", Db.Sql("SELECT EmployeeId FROM TA_Tbl_ZohoWfhRequest WHERE ZohoRecordId = 'W-1' AND ApprovalStatus = 'Approved'").Rows[0][0]);
                // The unmapped employee holds the checkpoint back to this cycle's start, but it is written.
                Assert.Equal(1, Db.Sql("SELECT ConfigValue FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey = 'Zoho_LastSync' AND ConfigValue <> ''").Rows.Count);
            }
            finally
            {
                // The cleanup runs even when an assertion fails.
                Db.Sql(Clean);
            }
        }

        [Fact]
        public void OnDutyWfhDayIsSavedForTheEmployeeOfItsZohoId()
        {
            // EM1177002's code reads like a Zoho id whose employee number is 77002, another employee's code.
            Db.Sql(Clean + "INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Emp_FirstName, Emp_LastName, ZohoEmployeeId) VALUES"
                + "('EM1177002', 'EM1177002', 'Emma', 'Example', 'Z-EM'), ('77002', '77002', 'Bob', 'Example', NULL)");
            try
            {
                // In Entries mode with WFH source OnDuty, a punch pair with status WFH must become
                // a WFH request. Its record id starts with "OD-" and the Zoho id, and it belongs
                // to EM1177002 rather than 77002.
                RunCycle(@"{""punches"": [{""emp"": ""Z-EM"", ""in"": ""now-40"", ""out"": ""now-10"", ""status"": ""WFH""}]}",
                    "Zoho_ApiMode", "Entries", "Zoho_WFHSource", "OnDuty");

                Assert.Equal("EM1177002", Db.Sql("SELECT EmployeeId FROM TA_Tbl_ZohoWfhRequest WHERE ZohoRecordId LIKE 'OD-Z-EM-%'").Rows[0][0]);
            }
            finally
            {
                Db.Sql(Clean);
            }
        }

        [Fact]
        public void ZohoEmployeeSyncCreatesTheMissingEmployeeAndLinksBoth()
        {
            Db.Sql(Clean + "INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Emp_FirstName, Emp_LastName) VALUES ('77001', '77001', 'Alice', 'Example')");
            try
            {
                RunCycle(@"{""employees"": [{""Employee ID"": ""ZC0177001"", ""First Name"": ""Alice"", ""Last Name"": ""Example""},
                      {""Employee ID"": ""ZC0177003"", ""First Name"": ""Cara"", ""Last Name"": ""New"", ""Department"": ""Operations""}],
                    ""punches"": [{""emp"": ""ZC0177003"", ""in"": ""now-30""}]}",
                    "Zoho_EmployeeSyncEnabled", "true", "Zoho_EmployeeCreateMissing", "true", "Zoho_DefaultEmployeeDesignation", "Staff");

                // The existing 77001 must be linked to ZC0177001, and 77003, absent before the
                // cycle, must be created with ZC0177003.
                Assert.Equal("77001:ZC0177001 77003:ZC0177003", Db.Sql("SELECT GROUP_CONCAT(CONCAT(Employee_Code_Id, ':', ZohoEmployeeId)"
                    + " ORDER BY Employee_Code_Id SEPARATOR ' ') FROM TA_Employee WHERE Employee_Code_Id IN ('77001', '77003')").Rows[0][0]);
                // The new employee's punch is already a raw punch after this single cycle.
                Assert.Equal(1L, Db.Sql("SELECT COUNT(*) FROM TA_RawData WHERE Clk_CardId = '77003' AND Clk_DeviceId = 'ZOHO'").Rows[0][0]);
            }
            finally
            {
                Db.Sql(Clean);
            }
        }
    }
}
