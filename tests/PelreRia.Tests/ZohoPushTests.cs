/*
 * Checks the push of device punches to Zoho. For each employee listed in Zoho_ClockPushEmployees
 * and each day, the first and last punch that is neither from the ZOHO reader nor void must be
 * sent as one check-in/check-out and recorded in TA_Tbl_ZohoClockPush. A refused day is recorded
 * as Failed and retried on the next cycle. The ZohoStandIn keeps each push it receives in Pushes.
 */
using System;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

namespace PelreRia.Tests
{
    public class ZohoPushTests
    {
        [Fact]
        public void CyclePushesFirstAndLastDevicePunchOnceAndRetriesRefusedDay()
        {
            // Both days are in the past, and the refused one matches "today-2" in the data file.
            DateTime day = DateTime.Today.AddDays(-1), refused = DateTime.Today.AddDays(-2);
            Db.Sql("DELETE FROM TA_Tbl_ZohoClockPush;"
                + "DELETE FROM TA_RawData WHERE Clk_CardId IN ('P1', 'P2'); DELETE FROM TA_Employee WHERE Employee_Code_Id IN ('P1', 'P2');"
                + "INSERT INTO TA_Employee (Employee_Code_Id, ZohoEmployeeId, WeeklyOff) VALUES ('P1', 'EMP1', 'None'), ('P2', 'EMP2', 'None');"
                // P1: a Zoho reader punch before and a void punch after the device punches are not pushed.
                + "INSERT INTO TA_RawData (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Flag, IsVoid) VALUES"
                + " ('P1', 'D1', @p0, '09:02', 0, 0), ('P1', 'D1', @p0, '13:00', 0, 0), ('P1', 'D1', @p0, '18:05', 0, 0),"
                + " ('P1', 'ZOHO', @p0, '08:00', 0, 0), ('P1', 'D1', @p0, '19:00', 1, 1), ('P2', 'D1', @p0, '08:55', 0, 0),"
                + " ('P2', 'D1', @p0, '17:30', 0, 0), ('P2', 'D1', @p1, '09:10', 0, 0), ('P2', 'D1', @p1, '17:00', 0, 0);", day, refused);
            string data = Path.GetTempFileName();
            // "refusePush" names today-2, so P2's push for that day is refused.
            File.WriteAllText(data, "{\"employees\": [{\"Employee ID\": \"EMP1\"}, {\"Employee ID\": \"EMP2\"}], \"refusePush\": [\"today-2\"]}");
            try
            {
                using (ZohoStandIn zoho = Db.StartZoho(data, "Zoho_ClockPushEnabled", "true", "Zoho_ClockPushEmployees", "P1,P2"))
                {

                    new GalneVan().RunCollectionCycle();

                    string d = day.ToString("yyyy-MM-dd ");
                    // P1 is pushed as 09:02 to 18:05, skipping the 08:00 ZOHO punch and the 19:00
                    // void one. P2 is pushed as 08:55 to 17:30.
                    Assert.Equal(new[] { "EMP1 " + d + "09:02-" + d + "18:05", "EMP2 " + d + "08:55-" + d + "17:30" }, Pushed(zoho));
                    // The refused day is kept as Failed after one attempt.
                    Assert.Equal("Failed 1", Db.Sql("SELECT CONCAT(LastStatus, ' ', Attempts) FROM TA_Tbl_ZohoClockPush WHERE EmployeeCodeId = 'P2' AND PunchDate = @p0", refused).Rows[0][0]);

                    // Without the refusal, the next cycle retries the failed day.
                    File.WriteAllText(data, "{\"employees\": [{\"Employee ID\": \"EMP1\"}, {\"Employee ID\": \"EMP2\"}]}");
                    new GalneVan().RunCollectionCycle();

                    string r = refused.ToString("yyyy-MM-dd ");
                    Assert.Equal("EMP2 " + r + "09:10-" + r + "17:00", Pushed(zoho).Last());
                    // Three pushes in all means the two days already pushed are not sent again,
                    // and all three rows now read Pushed.
                    Assert.Equal(3, zoho.Pushes.Count);
                    Assert.Equal(3L, Db.Sql("SELECT COUNT(*) FROM TA_Tbl_ZohoClockPush WHERE EmployeeCodeId IN ('P1', 'P2') AND LastStatus = 'Pushed'").Rows[0][0]);
                }
            }
            finally
            {
                Db.Sql("DELETE FROM TA_Tbl_ZohoConfiguration");
                File.Delete(data);
            }
        }

        private static string[] Pushed(ZohoStandIn zoho)
        {
            // Reads Pushes under a lock on the list itself. A missing check-in or check-out leaves
            // its side of the dash empty.
            lock (zoho.Pushes)
                return zoho.Pushes.Select(p => p.EmpId + " " + p.CheckIn?.ToString("yyyy-MM-dd HH:mm") + "-" + p.CheckOut?.ToString("yyyy-MM-dd HH:mm")).ToArray();
        }
    }
}
