/*
 * Checks Zoho leave sync over several cycles against one data file rewritten between them. Leave
 * records become TA_LeaveApplication rows for the linked employee E1, and Zoho's balance becomes
 * E1's Casual Leave balance. The test follows a cancellation first and then an approval. A trigger
 * checks that an approval the database refuses is applied in full on a later cycle.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PelreRia.Tests
{
    public class ZohoLeaveTests
    {
        [Fact]
        public void ZohoLeaveIsPostedAndFollowsItsCancellationAndApproval()
        {
            string dataFile = Path.GetTempFileName();
            // The year settings span the current calendar year, because MAKEDATE(year, 1) is 1
            // January and one day before the next 1 January is 31 December.
            Db.Sql("DELETE FROM TA_Tbl_ZohoLeaveRequest; DELETE FROM TA_Tbl_ZohoLeaveBalance;"
                + "DELETE FROM TA_Tbl_ZohoLeaveTypeMap; DELETE FROM TA_LeaveType; DELETE FROM TA_LeavePolicy; DELETE FROM TA_LeavePolicyType;"
                + "DELETE FROM TA_EmployeeLeavePolicy; DELETE FROM TA_EmployeeLeaveType; DELETE FROM TA_EmployeeLeaveBalance;"
                + "DELETE FROM TA_LeaveApplication; DELETE FROM TA_YearSettings; DELETE FROM TA_Employee;"
                + "INSERT INTO TA_Employee (Employee_Code_Id, Emp_FirstName, Emp_LastName, ZohoEmployeeId, Level1) VALUES ('E1', 'Alice', 'Example', 'EMP0412345', 'HQ');"
                + "INSERT INTO TA_YearSettings (YearSettings_FromDate, YearSettings_ToDate) VALUES (MAKEDATE(YEAR(CURDATE()), 1), MAKEDATE(YEAR(CURDATE()) + 1, 1) - INTERVAL 1 DAY);");
            // Intervals of 0 minutes make every cycle sync leaves and balances again. The data
            // file stays empty until it is written below, before the first cycle.
            using (Db.StartZoho(dataFile, "Zoho_Enabled", "true", "Zoho_LeaveSyncEnabled", "true", "Zoho_LeavePostEnabled", "true",
                "Zoho_LeaveSyncIntervalMinutes", "0", "Zoho_LeaveBalanceIntervalMinutes", "0"))
            {
                // L-1 approved and L-2 pending, with balance 11, give "Approved Pending 11.00".
                // The statuses appear in Leave_FromDate order, L-1 at today+2 before L-2 at
                // today+5.
                File.WriteAllText(dataFile, Data("Approved", 1, 11));
                new GalneVan().RunCollectionCycle();
                Assert.Equal("Approved Pending 11.00", State());

                // Cancelling L-1 in Zoho must cancel its application, and the balance follows
                // Zoho's 12.
                File.WriteAllText(dataFile, Data("Cancelled", 0, 12));
                new GalneVan().RunCollectionCycle();
                Assert.Equal("Cancelled Pending 12.00", State());

                // Zoho approves L-2 while the database refuses to change the days taken, then takes them again.
                File.WriteAllText(dataFile, Data("Cancelled", 1, 11, "Approved"));
                // The trigger fails any update that changes Availed. While it stands, neither
                // L-2's status nor the balance may change.
                Db.Sql("CREATE TRIGGER TA_RefuseAvailed BEFORE UPDATE ON TA_EmployeeLeaveBalance FOR EACH ROW"
                    + " IF NEW.Availed <> OLD.Availed THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'refused'; END IF");
                try
                {
                    new GalneVan().RunCollectionCycle();
                    Assert.Equal("Cancelled Pending 12.00", State());
                }
                finally
                {
                    // The trigger is dropped in finally, so later cycles and tests can update
                    // balances.
                    Db.Sql("DROP TRIGGER TA_RefuseAvailed");
                }
                // Without the trigger, the same data now applies: L-2 is approved and the balance
                // becomes 11.
                new GalneVan().RunCollectionCycle();
                Assert.Equal("Cancelled Approved 11.00", State());
            }
            File.Delete(dataFile);
        }

        /// <summary>
        /// Builds the leave file: L-1 with status, L-2 with status2, and one Casual Leave balance
        /// with the given booked and balance numbers.
        /// </summary>
        private static string Data(string status, int booked, int balance, string status2 = "Pending")
        {
            return "{\"leaves\": [{\"id\": \"L-1\", \"emp\": \"EMP0412345\", \"type\": \"Casual Leave\", \"typeId\": \"LT-1\", \"from\": \"today+2\", \"status\": \"" + status + "\"},"
                + " {\"id\": \"L-2\", \"emp\": \"EMP0412345\", \"type\": \"Casual Leave\", \"typeId\": \"LT-1\", \"from\": \"today+5\", \"status\": \"" + status2 + "\"}],"
                + " \"balances\": [{\"emp\": \"EMP0412345\", \"typeId\": \"LT-1\", \"type\": \"Casual Leave\", \"booked\": " + booked + ", \"balance\": " + balance + "}]}";
        }

        // The statuses of E1's leave applications by date, then E1's Casual Leave balance.
        private static string State()
        {
            return string.Join(" ", Db.Sql("SELECT Status FROM TA_LeaveApplication WHERE Employee_Code_Id = 'E1' ORDER BY Leave_FromDate").Rows
                .Cast<System.Data.DataRow>().Select(r => (string)r[0]).Concat(Db.Sql("SELECT CAST(Balance AS CHAR) FROM TA_EmployeeLeaveBalance b"
                + " JOIN TA_LeaveType t ON t.LeaveType_Id = b.LeaveType_Id WHERE b.Employee_Code_Id = 'E1' AND t.LeaveType_Name = 'Casual Leave'").Rows
                .Cast<System.Data.DataRow>().Select(r => (string)r[0])));
        }
    }
}
