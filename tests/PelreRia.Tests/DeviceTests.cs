/*
 * Checks that a collection cycle reads punches from each source listed in TA_RDBMSDetails into
 * TA_RawData, and that a second cycle adds none of them again. Two device tables are built in a
 * sibling database on the same server. One has a single datetime column and a text type column.
 * The other has integer date and time columns and no type column. A listed table that does not
 * exist must not stop the others.
 */
using System.Configuration;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace PelreRia.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void CycleCollectsEachDeviceDatabaseOnce()
        {
            // The device database next to the stand-in database (stubs/db/start: pelreria_x -> device_x).
            MySqlConnectionStringBuilder device = new MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString);
            // Drops the first eight characters of the configured database name, the length of
            // "pelreria", and puts "device" in front, so "pelreria_x" becomes "device_x".
            device.Database = "device" + device.Database.Substring("pelreria".Length);
            // The backtick-quoted database prefix lets the statements below reach the device
            // tables through the connection to the main database.
            string dev = "`" + device.Database + "`.";
            Db.Sql("DROP TABLE IF EXISTS " + dev + "Punches, " + dev + "Logs;"
                + "CREATE TABLE " + dev + "Punches (Id INT AUTO_INCREMENT PRIMARY KEY, Reader VARCHAR(10), Card VARCHAR(20), PunchType VARCHAR(10), PunchTime DATETIME);"
                + "INSERT INTO " + dev + "Punches (Reader, Card, PunchType, PunchTime) VALUES ('1', 'D100', '3', '2024-01-02 08:05:00'), ('2', 'D101', 'IN', '2024-01-02 17:30:00');"
                + "CREATE TABLE " + dev + "Logs (Id INT AUTO_INCREMENT PRIMARY KEY, ReaderNo INT, CardNo VARCHAR(20), LogDate INT, LogTime INT);"
                + "INSERT INTO " + dev + "Logs (ReaderNo, CardNo, LogDate, LogTime) VALUES (5, 'D200', 20240103, 90507), (5, 'D201', NULL, 180000);"
                + "DELETE FROM TA_RawData; DELETE FROM TA_RDBMSDetails;"
                + "INSERT INTO TA_RDBMSDetails (RDBMS_Provider, RDBMS_ConnectionString, RDBMS_TableName, Col_ReaderNo, Col_CardNo, Col_DateTime, Col_Date, Col_Time, Col_Type, RDBMS_DateTimeBit, IsEncrypted)"
                + " VALUES ('MySql.Data.MySqlClient', @p0, 'Missing', 'Reader', 'Card', 'PunchTime', NULL, NULL, 'PunchType', 1, NULL),"
                + " ('MySql.Data.MySqlClient', @p0, 'Punches', 'Reader', 'Card', 'PunchTime', NULL, NULL, 'PunchType', 1, NULL),"
                + " ('MySql.Data.MySqlClient', @p0, 'Logs', 'ReaderNo', 'CardNo', NULL, 'LogDate', 'LogTime', NULL, 0, 1)", device.ConnectionString);
            // The Logs integers 20240103 and 90507 are split into a date and the time 09:05:07.
            // D201 has a NULL date and yields no row. D101's text type "IN" and D200's missing
            // type column both leave the reader number, 2 and 5, as the type, while D100's numeric
            // "3" is kept.
            string[] expected = { "D100 1 2024-01-02 08:05:00 3", "D101 2 2024-01-02 17:30:00 2", "D200 5 2024-01-03 09:05:07 5" };

            new GalneVan().RunCollectionCycle();
            string[] first = RawPunches();
            // A second cycle with a fresh instance must leave the same three rows, so rows already
            // collected are not read in again.
            new GalneVan().RunCollectionCycle();

            Assert.Equal(expected, first);
            Assert.Equal(expected, RawPunches());
        }

        /// <summary>
        /// Returns each raw punch as "card reader date time type", ordered by card, so the results
        /// of both cycles compare as arrays.
        /// </summary>
        private static string[] RawPunches()
        {
            return Db.Sql("SELECT CONCAT_WS(' ', Clk_CardId, Clk_DeviceId, Clk_Date, Clk_Time, Clk_Type) FROM TA_RawData ORDER BY Clk_CardId")
                .Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray();
        }
    }
}
