/*
 * Copies punches from external device databases into the raw punch store. For each configured
 * device row, it opens that database with the provider the row names and reads the row's whole
 * table. The table, together with a one-row copy of the settings and the row's column-name
 * settings, goes to one of two insert methods, chosen by whether a punch-type column is
 * configured. NewDeviceConnection turns the row's provider text into a concrete connection. A
 * failure is logged with the row's RDBMS_Id and does not stop the loop.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.ServiceProcess;
using MySql.Data.MySqlClient;
using Npgsql;

namespace PelreRia
{
    public partial class GalneVan : ServiceBase
    {
        // Reads the punch table of each configured device database and stores its rows as raw
        // punches (a punch already stored is skipped). A device database that fails is logged; the others are still read.
        private void CollectDevicePunches()
        {
            // An empty parameter array still works, because Fill pads every declared parameter
            // with NULL.
            DataTable dtDevices = objDatafunction.GettingDatasetUsingParameter(new SqlParameter[] { }, "Proc_TA_GetRDBMSDetails");
            foreach (DataRow row in dtDevices.Rows)
            {
                try
                {
                    // Clone copies only the columns, and ImportRow then adds this one row, so each
                    // insert call sees just its own device's settings.
                    DataTable dtRDBMSDetails = dtDevices.Clone();
                    dtRDBMSDetails.ImportRow(row);
                    DataTable dtRdbmsRawData = new DataTable();
                    // Both using blocks dispose the connection and command even when the open or
                    // the read throws.
                    using (DbConnection connection = NewDeviceConnection(Convert.ToString(row["RDBMS_Provider"]), Convert.ToString(row["RDBMS_ConnectionString"])))
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // The table name is configuration, not a value: it cannot be a parameter.
                        command.CommandText = "SELECT * FROM " + Convert.ToString(row["RDBMS_TableName"]);
                        connection.Open();
                        // Load takes its column names from the device table itself, so the Col_
                        // settings must name columns that exist there.
                        using (DbDataReader reader = command.ExecuteReader()) dtRdbmsRawData.Load(reader);
                    }
                    // A DBNull Col_Type also converts to "", so it takes the branch without punch
                    // types.
                    string colType = Convert.ToString(row["Col_Type"]);
                    if (colType == string.Empty)
                        InsertLogToRawDataTable_WithOutPunchTypes(dtRDBMSDetails, dtRdbmsRawData, Convert.ToString(row["Col_ReaderNo"]), Convert.ToString(row["Col_CardNo"]),
                            Convert.ToString(row["Col_DateTime"]), Convert.ToString(row["Col_Date"]), Convert.ToString(row["Col_Time"]), colType);
                    else
                        InsertLogToRawDataTable(dtRDBMSDetails, dtRdbmsRawData, Convert.ToString(row["Col_ReaderNo"]), Convert.ToString(row["Col_CardNo"]),
                            Convert.ToString(row["Col_DateTime"]), Convert.ToString(row["Col_Date"]), Convert.ToString(row["Col_Time"]), colType);
                }
                catch (Exception ex)
                {
                    // Catching per row lets the remaining device databases still be read in this
                    // cycle.
                    WriteErrorToEventLog("CollectRawData", "CollectDevicePunches; RDBMS_Id : " + row["RDBMS_Id"] + "; Error : " + ex.ToString());
                }
            }
        }

        // The connection for a device database, by the provider's invariant name.
        private static DbConnection NewDeviceConnection(string provider, string connectionString)
        {
            // The match is exact and case-sensitive, and an empty or DBNull provider becomes "".
            // Any unmatched name throws an ArgumentException, which the caller's catch logs.
            switch (provider)
            {
                case "MySql.Data.MySqlClient": return new MySqlConnection(connectionString);
                case "Npgsql": return new NpgsqlConnection(connectionString);
                case "System.Data.SqlClient": return new SqlConnection(connectionString);
                case "System.Data.Odbc": return new OdbcConnection(connectionString);
                case "System.Data.OleDb": return new OleDbConnection(connectionString);
                default: throw new ArgumentException("Unknown provider: " + provider);
            }
        }
    }
}
