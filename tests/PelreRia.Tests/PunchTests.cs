/*
 * Checks that one collection cycle turns raw punches into flagged TA_RawData rows, TA_ClockDetails
 * in/out pairs and TA_ProcessedData attendance, and that punches the database refuses stay
 * unflagged for the next cycle. Each test first empties and refills every table the cycle reads.
 * This includes removing RDBMS sources and Zoho enable keys, so only the inserted TA_RawData rows
 * are processed.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace PelreRia.Tests
{
    public class PunchTests
    {
        /// <summary>
        /// Joins the first column of each row with " | ", so one string holds a whole query result
        /// in its row order.
        /// </summary>
        private static string Rows(string sql)
        {
            return string.Join(" | ", Db.Sql(sql).Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void OneCycleTurnsRawPunchesIntoClockDetailsAndAttendance()
        {
            // PU1 works 9 AM-6 PM, PU2 10 PM-6 AM (and leaves after its end); punches within 5 minutes of the same type are duplicates; card 999
            // has no employee, so its punch waits. No device database or Zoho step adds punches.
            Db.Sql("DELETE FROM TA_RawData; DELETE FROM TA_ClockDetails; DELETE FROM TA_ProcessedData; DELETE FROM TA_Shift;"
                + "DELETE FROM TA_RDBMSDetails; DELETE FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey LIKE 'Zoho%Enabled';"
                + "DELETE FROM TA_ShiftSettings; DELETE FROM TA_EmployeeShift; DELETE FROM TA_Device; DELETE FROM TA_DevicePunchType;"
                + "DELETE FROM TA_Employee WHERE Employee_Code_Id IN ('PU1', 'PU2'); DELETE FROM TA_Holiday WHERE YEAR(HolidayDate) = 2024;"
                + "DELETE FROM TA_Permission WHERE Employee_Code_Id IN ('PU1', 'PU2'); DELETE FROM TA_LeaveApplication WHERE Employee_Code_Id IN ('PU1', 'PU2');"
                + "INSERT INTO TA_Shift (Shift_Id, Shift_StartTime, Shift_EndTime, Shift_GraceInTime, Shift_GraceOutTime)"
                + " VALUES (1, '9:00 AM', '6:00 PM', '00:05', '00:05'), (2, '10:00 PM', '6:00 AM', '00:00', '00:00');"
                + "INSERT INTO TA_ShiftSettings (CompanyId, IgnoreDuplicatePunch, PunchInterval) VALUES (-1, 1, '5');"
                + "INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Shift_Id) VALUES ('PU1', '101', 1), ('PU2', '102', 2);"
                + "INSERT INTO TA_Device (DeviceId, Direction, EquivalentDeviceId) VALUES ('R1', 'I', 'R2'), ('R2', 'O', 'R1');"
                + "INSERT INTO TA_DevicePunchType (DeviceId, Clk_Type, PunchType) VALUES ('R1', '0', 'In'), ('R2', '1', 'Out'), ('R1', '9', 'Canteen');"
                + "INSERT INTO TA_RawData (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Type) VALUES"
                + " ('101', 'R1', '2024-06-04', '09:10', '0'), ('101', 'R1', '2024-06-04', '09:12', '0'), ('101', 'R1', '2024-06-04', '13:00', '9'),"
                + " ('101', 'R2', '2024-06-04', '17:30', '1'), ('102', 'R1', '2024-06-04', '21:55', '0'), ('102', 'R2', '2024-06-05', '06:07', '1'),"
                + " ('999', 'R1', '2024-06-04', '09:00', '0')");

            new GalneVan().RunCollectionCycle();

            // Expected flags in insert order: the 09:12 punch, two minutes after an In of the same
            // type and inside the 5-minute interval, gets 2 where the others get 1. The type-9
            // Canteen punch gets 4, card 999 keeps 0, and both of PU2's night punches get 1.
            Assert.Equal("101 09:10:00 1 | 101 09:12:00 2 | 101 13:00:00 4 | 101 17:30:00 1 | 102 21:55:00 1 | 102 06:07:00 1 | 999 09:00:00 0",
                Rows("SELECT CONCAT_WS(' ', Clk_CardId, Clk_Time, Clk_Flag) FROM TA_RawData ORDER BY Clk_Id"));
            // PU2's line is dated by its 21:55 in punch while its 06:07 out falls on the next day,
            // so the night shift stays one line. For PU1, the duplicate and canteen punches add no
            // line of their own.
            Assert.Equal("PU1 2024-06-04 R1 2024-06-04 09:10:00 R2 2024-06-04 17:30:00 | PU2 2024-06-04 R1 2024-06-04 21:55:00 R2 2024-06-05 06:07:00",
                Rows("SELECT CONCAT_WS(' ', Clk_EmpId, Clk_Date, Clk_InDeviceId, InDateTime, Clk_OutDeviceId, OutDateTime) FROM TA_ClockDetails ORDER BY Clk_EmpId"));
            // PU1's 9:10 AM in against a 9:00 AM start gives 10 late minutes even though the grace
            // is 5. Its 5:30 PM out against 6:00 PM gives 30 early. PU2 comes in before 10:00 PM
            // and leaves after 6:00 AM, so both of its counts are 0.
            Assert.Equal("PU1 2024-06-04 1 Present 9:10 AM 00:10 10 5:30 PM 00:30 30 | PU2 2024-06-04 2 Present 9:55 PM 00:00 0 6:07 AM 00:00 0",
                Rows("SELECT CONCAT_WS(' ', Employee_Code_Id, Date, Shift_Id, Attendance, InTime, LateIn, LateInMins, OutTime, EarlyOut, EarlyOutMins)"
                    + " FROM TA_ProcessedData ORDER BY Employee_Code_Id"));
        }

        [Fact]
        public void PunchesTheDatabaseRejectsWaitForTheNextCycle()
        {
            // PU1 works a 9 AM-6 PM shift, FS1 a free-scan one; the clock details refuse every line in the first cycle.
            Db.Sql("DELETE FROM TA_RawData; DELETE FROM TA_ClockDetails; DELETE FROM TA_ProcessedData; DELETE FROM TA_Shift; DELETE FROM TA_ShiftSettings;"
                + "DELETE FROM TA_RDBMSDetails; DELETE FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey LIKE 'Zoho%Enabled'; DELETE FROM TA_EmployeeShift;"
                + "DELETE FROM TA_Device; DELETE FROM TA_DevicePunchType; DELETE FROM TA_Employee WHERE Employee_Code_Id IN ('PU1', 'FS1');"
                + "INSERT INTO TA_Shift (Shift_Id, Shift_StartTime, Shift_EndTime, ShiftType) VALUES (1, '9:00 AM', '6:00 PM', 0), (3, '9:00 AM', '6:00 PM', 1);"
                + "INSERT INTO TA_ShiftSettings (CompanyId, IgnoreDuplicatePunch, PunchInterval) VALUES (-1, 1, '5');"
                + "INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Shift_Id) VALUES ('PU1', '101', 1), ('FS1', '301', 3);"
                + "INSERT INTO TA_Device (DeviceId, Direction, EquivalentDeviceId) VALUES ('R1', 'I', 'R2'), ('R2', 'O', 'R1');"
                + "INSERT INTO TA_DevicePunchType (DeviceId, Clk_Type, PunchType) VALUES ('R1', '0', 'In'), ('R2', '1', 'Out');"
                + "INSERT INTO TA_RawData (Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Type) VALUES ('101', 'R1', '2024-06-04', '09:10', '0'), ('301', 'R1', '2024-06-04', '09:20', '0');"
                + "CREATE TRIGGER TA_RefuseClockDetails BEFORE INSERT ON TA_ClockDetails FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'refused'");
            // The trigger is dropped in finally, so a failed assertion does not leave
            // TA_ClockDetails refusing inserts for later tests.
            try
            {
                new GalneVan().RunCollectionCycle();
                // Both the normal-shift punch and the free-scan (ShiftType 1) punch must still
                // have flag 0 after the refused inserts, so neither is treated as done.
                Assert.Equal("101 0 | 301 0", Rows("SELECT CONCAT_WS(' ', Clk_CardId, Clk_Flag) FROM TA_RawData ORDER BY Clk_Id"));
            }
            finally
            {
                Db.Sql("DROP TRIGGER TA_RefuseClockDetails");
            }

            // A fresh cycle without the trigger picks up the same unflagged rows.
            new GalneVan().RunCollectionCycle();

            Assert.Equal("101 1 | 301 1", Rows("SELECT CONCAT_WS(' ', Clk_CardId, Clk_Flag) FROM TA_RawData ORDER BY Clk_Id"));
            // Each employee, the free-scan one included, gets a clock detail whose InDateTime is
            // its only punch.
            Assert.Equal("FS1 2024-06-04 09:20:00 | PU1 2024-06-04 09:10:00", Rows("SELECT CONCAT_WS(' ', Clk_EmpId, InDateTime) FROM TA_ClockDetails ORDER BY Clk_EmpId"));
        }
    }
}
