/*
 * Checks two Zoho paths that end in local time records. In Entries mode, an approved WFH day and
 * an approved regularization become TA_ManualTimeEntry rows and raw punches on devices 101 and
 * 102. This happens only once across two cycles, and a shift is allocated when the day is a weekly
 * off. With the work-mode rule on, a Zoho punch of a WFO employee is voided and its processed day
 * reset. Clean empties every table these cycles read, Zoho configuration included.
 */
using System;
using System.IO;
using Stubs;
using Xunit;

namespace PelreRia.Tests
{
    public class ZohoManualEntryTests
    {
        private const string Clean = "DELETE FROM TA_Tbl_ZohoConfiguration; DELETE FROM TA_Employee; DELETE FROM TA_EmployeeShift; DELETE FROM TA_RawData;"
            + "DELETE FROM TA_ClockDetails; DELETE FROM TA_ProcessedData; DELETE FROM TA_ManualTimeEntry; DELETE FROM TA_Tbl_ZohoWfhManualEntry;"
            + "DELETE FROM TA_Tbl_ZohoRegManualEntry; DELETE FROM TA_Tbl_ZohoWfhRequest; DELETE FROM TA_Tbl_ZohoRegularization;"
            + "DELETE FROM TA_Tbl_ZohoPunchAudit; DELETE FROM TA_Device; DELETE FROM TA_DevicePunchType; DELETE FROM TA_YearSettings;";

        [Fact]
        public void ApprovedWfhDayAndRegularizationBecomeManualEntriesOnce()
        {
            // The WFH day is yesterday and the regularization day is the day before, both inside
            // the 3-day lookback set below.
            DateTime wfhDay = DateTime.Today.AddDays(-1), regDay = DateTime.Today.AddDays(-2);
            // The regularization falls on the employee's weekly off, so a shift is allocated for it.
            Db.Sql(Clean + "INSERT INTO TA_YearSettings VALUES (1, @p0 - INTERVAL 1 YEAR, @p0 + INTERVAL 1 YEAR);"
                + "INSERT INTO TA_Employee (Employee_Code_Id, Shift_Id, WeeklyOff, ZohoEmployeeId) VALUES ('E1', 1, DAYNAME(@p1), 'EMP1');"
                + "INSERT INTO TA_Device (DeviceId, Direction, Entrance_Id) VALUES ('101', 'I', 1), ('102', 'O', 1);"
                + "INSERT INTO TA_DevicePunchType (DeviceId, Clk_Type, PunchType) VALUES ('101', '0', 'In'), ('102', '1', 'Out');", DateTime.Today, regDay);
            string data = Path.GetTempFileName();
            // The Web punch pair on the WFH day supplies the WFH entries' 09:02 and 18:05.
            File.WriteAllText(data, "{\"employees\": [{\"Employee ID\": \"EMP1\"}],"
                + " \"punches\": [{\"emp\": \"EMP1\", \"in\": \"today-1 09:02\", \"out\": \"today-1 18:05\", \"source\": \"Web\"}],"
                + " \"wfh\": [{\"id\": \"W1\", \"emp\": \"EMP1\", \"from\": \"today-1\", \"status\": 1}],"
                + " \"regularizations\": [{\"id\": \"R1\", \"emp\": \"EMP1\", \"date\": \"today-2\", \"in\": \"08:00\", \"out\": \"17:00\", \"status\": \"Approved\"}]}");
            try
            {
                using (Db.StartZoho(data, "Zoho_Enabled", "true", "Zoho_ApiMode", "Entries", "Zoho_LookbackDays", "3"))
                {
                    // The second cycle reads the same Zoho data and must add nothing, which the
                    // exact counts below check.
                    new GalneVan().RunCollectionCycle();
                    new GalneVan().RunCollectionCycle();
                }
            }
            finally
            {
                Db.Sql("DELETE FROM TA_Tbl_ZohoConfiguration");
                File.Delete(data);
            }

            // Lists the entries newest date first, then by time, each as "date time status".
            string lines = Convert.ToString(Db.Sql("SELECT GROUP_CONCAT(CONCAT(COALESCE(InDate, OutDate), ' ', COALESCE(InTime, OutTime), ' ', Status)"
                + " ORDER BY COALESCE(InDate, OutDate) DESC, COALESCE(InTime, OutTime)) FROM TA_ManualTimeEntry WHERE Employee_Code_Id = 'E1'").Rows[0][0]);
            string w = wfhDay.ToString("yyyy-MM-dd"), r = regDay.ToString("yyyy-MM-dd");
            // Each day gets two Approved entries. The WFH day takes its times from the Zoho punch,
            // and the regularization day takes its 08:00 and 17:00.
            Assert.Equal(w + " 09:02:00 Approved," + w + " 18:05:00 Approved," + r + " 08:00:00 Approved," + r + " 17:00:00 Approved", lines);
            // Four raw punches in all on devices 101 and 102, the same number as the manual
            // entries.
            Assert.Equal(4L, Db.Sql("SELECT COUNT(*) FROM TA_RawData WHERE Clk_CardId = 'E1' AND Clk_DeviceId IN ('101', '102')").Rows[0][0]);
            // Shift 1, E1's own, is allocated for the weekly-off regularization day.
            Assert.Equal(1, Db.Sql("SELECT Shift_Id FROM TA_EmployeeShift WHERE Employee_Code_Id = 'E1' AND ShiftDate = @p0", regDay).Rows[0][0]);
        }

        [Fact]
        public void ZohoPunchOfAnOfficeWorkerIsVoidedAndItsDayProcessedAgain()
        {
            DateTime day = DateTime.Today.AddDays(-1);
            // E2 works WFO and already has, for yesterday, a flagged Zoho raw punch, a clock
            // detail and a processed day with ProcessFlag 1.
            Db.Sql(Clean + "INSERT INTO TA_Tbl_ZohoConfiguration VALUES ('Zoho_WorkModeRuleEnabled', 'true');"
                + "INSERT INTO TA_Employee (Employee_Code_Id, WorkMode) VALUES ('E2', 'WFO');"
                + "INSERT INTO TA_RawData (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Type, Clk_Flag) VALUES ('E2', 'ZOHO', @p0, '09:00', 'ZOHO', 1);"
                + "INSERT INTO TA_ClockDetails (Clk_EmpId, Clk_Date, Clk_InDeviceId, Clk_InDate, Clk_InTime) VALUES ('E2', @p0, 'ZOHO', @p0, '09:00');"
                + "INSERT INTO TA_ProcessedData (Employee_Code_Id, Date, InTime, ProcessFlag) VALUES ('E2', @p0, '09:00', 1);", day);

            new GalneVan().RunCollectionCycle();

            // With Zoho_WorkModeRuleEnabled, the cycle must void the raw punch, delete the clock
            // detail and set ProcessFlag back to 0.
            Assert.Equal(true, Db.Sql("SELECT IsVoid FROM TA_RawData WHERE Clk_CardId = 'E2'").Rows[0][0]);
            Assert.Equal(0L, Db.Sql("SELECT COUNT(*) FROM TA_ClockDetails WHERE Clk_EmpId = 'E2'").Rows[0][0]);
            Assert.Equal(0, Db.Sql("SELECT ProcessFlag FROM TA_ProcessedData WHERE Employee_Code_Id = 'E2'").Rows[0][0]);
        }
    }
}
