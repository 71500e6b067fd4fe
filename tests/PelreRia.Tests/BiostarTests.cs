using System.Data;
using System.Linq;
using System.IO;
using Xunit;

namespace PelreRia.Tests
{
    public class BiostarTests
    {
        [Fact]
        public void CycleImportsTheNewBiostarUserAndLogsTheOthers()
        {
            // The trailing slash is needed because HttpListener only accepts prefixes that end in
            // "/".
            string prefix = Db.LoopbackUrl() + "/", data = Path.GetTempFileName();
            // A new user with a title and two levels, one without a title, one whose code the master already holds.
            File.WriteAllText(data, @"{ ""login"": { ""login_id"": ""admin"", ""password"": ""pw"" }, ""users"": [
                { ""user_id"": ""2001"", ""name"": ""Carol"", ""start_datetime"": ""2024-03-01"", ""email"": ""carol@example.com"", ""phone"": ""5550201"",
                  ""user_title"": ""Technician"", ""user_custom_fields"": [ { ""item"": ""Head Office"" }, { ""item"": ""Operations"" } ] },
                { ""user_id"": ""2002"", ""name"": ""Dan"", ""user_custom_fields"": [ { ""item"": ""Head Office"" } ] },
                { ""user_id"": ""1001"", ""name"": ""Alice"", ""user_title"": ""Engineer"", ""user_custom_fields"": [ { ""item"": ""Head Office"" } ] } ] }");
            Db.Sql("DELETE FROM TA_Employee WHERE Employee_Code_Id IN ('1001', '2001', '2002'); DELETE FROM TA_ImportMasterData;"
                + "DELETE FROM TA_EmployeeErrorLog; DELETE FROM TA_OrgLevel; DELETE FROM TA_APIConfiguration;"
                + "INSERT INTO TA_Employee (Employee_Code_Id, SwipeCardNo, Emp_FirstName) VALUES ('1001', 'C1001', 'Alice');"
                + "CALL Proc_TA_InsertUpdateAPIConfiguration('I', @p0, 'admin', 'pw', 1, NULL)", prefix + "api/");

            using (var biostar = new Stubs.BiostarStandIn(prefix, data))
            {
                biostar.Start();
                new GalneVan().RunCollectionCycle();
            }
            // Removes the configuration that points at the now closed listener.
            Db.Sql("DELETE FROM TA_APIConfiguration");

            // Of the two new codes only the first is expected to be active; the second user has no
            // title, start date, email or phone in the data file.
            DataTable imported = Db.Sql("SELECT * FROM TA_Employee WHERE Employee_Code_Id IN ('2001', '2002') AND Employee_Status = 'A'");
            Assert.Single(imported.Rows);
            // Level2 is expected to hold the second custom field item, so the levels are matched
            // in the order the items are listed.
            Assert.Equal(new object[] { "2001", "Technician", "carol@example.com", "5550201", "Operations" },
                new[] { "Employee_Code_Id", "Designation", "Email_Id", "Mobile_Number", "Level2" }.Select(c => imported.Rows[0][c]));
            DataTable log = Db.Sql("SELECT EmployeeCode, Error FROM TA_EmployeeErrorLog ORDER BY Log_Id");
            // The two rows are the user without a title and the duplicate 1001, ordered by Log_Id
            // in the same order as the users in the data file.
            Assert.Equal(2, log.Rows.Count);
            Assert.Equal("2002", log.Rows[0]["EmployeeCode"]);
            Assert.Equal("Employee Code already exists in Renvelio.", log.Rows[1]["Error"]);
        }
    }
}
