/*
 * Checks how DataFunction.ExecuteProcedure binds a positional object array to a stored procedure's
 * parameters when it gets too many values, too few values, an unknown procedure name, or a call
 * that returns no rows.
 */
using System;
using System.Data;
using Xunit;

namespace PelreRia.Tests
{
    public class DataFunctionTests
    {
        // The Zoho classes rely on this contract to tell an older schema and a missing procedure apart.
        [Fact]
        public void PositionalCallsFollowTheProcedureContract()
        {
            DataFunction data = new DataFunction();
            Db.Sql("DELETE FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey = 'Test_Key'");

            // A third value for the save procedure must throw ArgumentException before anything is
            // written, and the next line checks that no row was saved.
            Assert.Throws<ArgumentException>(() => data.ExecuteProcedure("Proc_TA_SaveZohoConfiguration", new object[] { "Test_Key", "1", "extra" }));
            Assert.Empty(Db.Sql("SELECT * FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey = 'Test_Key'").Rows);
            // With only the key given, the missing argument goes in as NULL, so the saved
            // ConfigValue reads back as DBNull.
            data.ExecuteProcedure("Proc_TA_SaveZohoConfiguration", new object[] { "Test_Key" });
            Assert.Equal(DBNull.Value, Db.Sql("SELECT ConfigValue FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey = 'Test_Key'").Rows[0][0]);
            Assert.Contains("Proc_TA_NoSuchProcedure", Assert.ThrowsAny<Exception>(() => data.ExecuteProcedure("Proc_TA_NoSuchProcedure", new object[] { 1 })).Message);
            // An empty result must still carry its DeviceId column. The cleanup runs before the
            // final assertion, so the test row is gone even if that assertion fails.
            DataTable empty = data.ExecuteProcedure("Proc_TA_GetEquivalentDeviceId", new object[] { "No such reader", "I" });
            Db.Sql("DELETE FROM TA_Tbl_ZohoConfiguration WHERE ConfigKey = 'Test_Key'");
            Assert.True(empty.Rows.Count == 0 && empty.Columns.Contains("DeviceId"));
        }
    }
}
