/*
 * Runs stored procedures through the provider factory named in configuration, binding values by
 * name, by position, or both. Open builds and opens a fresh connection. CreateCommand attaches a
 * stored-procedure command to it, and ParameterNames queries the schema over that same connection.
 * Fill binds the values, pads any omitted declared parameter with NULL, and loads every result set
 * through the factory's data adapter. The public methods then shape that DataSet into the whole
 * set, its first table, its first cell, or nothing. Only the settings field lives beyond a call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace PelreRia
{
    // The service's gateway to the site's database: every call runs one stored procedure on a new
    // connection, through the provider that App.config names for "ConnectionString". Errors
    // propagate to the caller.
    public class DataFunction
    {
        /// <summary>
        /// Read once, when the instance is constructed; every later call reuses these settings.
        /// </summary>
        private readonly ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["ConnectionString"];

        private DbCommand CreateCommand(DbConnection connection, string storedProcedureName)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = storedProcedureName;
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        private DbConnection Open()
        {
            // The factory is looked up by invariant name, for example "System.Data.SqlClient". An
            // unregistered name makes GetFactory throw before any connection exists.
            DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
            return connection;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            // Normalises the name so that "Id", " @Id " and "@@Id" all become "@Id", because
            // TrimStart strips every leading '@'.
            parameter.ParameterName = "@" + name.Trim().TrimStart('@');
            // A null value is sent as DBNull, so the procedure receives SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        // The procedure's declared parameter names in order; null when no such procedure exists.
        private static List<string> ParameterNames(DbConnection connection, string storedProcedureName)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                // The LEFT JOIN keeps the routine row even when the routine has no parameters,
                // which gives one row with a NULL name and so an empty list rather than null.
                // Matching either schema or catalog to the connection's database covers providers
                // that treat the database as one or the other.
                command.CommandText = "SELECT p.PARAMETER_NAME FROM INFORMATION_SCHEMA.ROUTINES r LEFT JOIN INFORMATION_SCHEMA.PARAMETERS p"
                    + " ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME AND p.PARAMETER_MODE IS NOT NULL"
                    + " WHERE (r.ROUTINE_SCHEMA = @db OR r.ROUTINE_CATALOG = @db) AND r.ROUTINE_NAME = @name ORDER BY p.ORDINAL_POSITION";
                AddParameter(command, "db", connection.Database);
                AddParameter(command, "name", storedProcedureName);
                List<string> names = null;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The list is created on the first row only, so null means the query
                        // matched no routine at all.
                        names = names ?? new List<string>();
                        // Names are stored without '@', matching how Fill records names it has
                        // supplied.
                        if (!reader.IsDBNull(0)) names.Add(reader.GetString(0).TrimStart('@'));
                    }
                }
                return names;
            }
        }

        // Named parameters, or positional args bound in the order of the declared parameters (more
        // args than parameters throw ArgumentException before anything runs). A parameter left
        // out gets NULL, so the procedure applies its own default.
        private DataSet Fill(SqlParameter[] parameters, string storedProcedureName, object[] args = null)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = CreateCommand(connection, storedProcedureName))
            {
                // An unknown procedure counts as having no parameters, so any positional argument
                // then fails the check below.
                List<string> names = ParameterNames(connection, storedProcedureName) ?? new List<string>();
                // With two declared parameters and three args this throws "X takes 2 arguments,
                // not 3." before the procedure runs.
                if (args != null && args.Length > names.Count)
                {
                    throw new ArgumentException(storedProcedureName + " takes " + names.Count + " arguments, not " + args.Length + ".");
                }
                List<string> supplied = new List<string>();
                // Binding follows declared order: with declared (EmpId, Date) and args {"E1"},
                // @EmpId = "E1", and Date is padded with NULL below.
                for (int i = 0; args != null && i < args.Length; i++)
                {
                    AddParameter(command, names[i], args[i]);
                    supplied.Add(names[i]);
                }
                foreach (SqlParameter parameter in parameters ?? new SqlParameter[0])
                {
                    AddParameter(command, parameter.ParameterName, parameter.Value);
                    supplied.Add(parameter.ParameterName.Trim().TrimStart('@'));
                }
                foreach (string name in names)
                {
                    // The comparison ignores case, so a supplied "empid" counts as the declared
                    // "EmpId" and is not padded.
                    if (!supplied.Exists(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))) AddParameter(command, name, null);
                }
                // Fill opens and closes the connection as needed, and the using block disposes it.
                DbDataAdapter adapter = DbProviderFactories.GetFactory(settings.ProviderName).CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet dataset = new DataSet();
                adapter.Fill(dataset);
                return dataset;
            }
        }

        private static DataTable FirstTable(DataSet dataset)
        {
            // A procedure that returns no result set yields an empty, column-less table instead of
            // an exception.
            return dataset.Tables.Count > 0 ? dataset.Tables[0] : new DataTable();
        }

        public DataSet GetDatasetUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            return Fill(parameters, storedProcedureName);
        }

        public DataTable GettingDatasetUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            return FirstTable(Fill(parameters, storedProcedureName));
        }

        public string GettingScalarValueUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            DataTable table = GettingDatasetUsingParameter(parameters, storedProcedureName);
            // Convert.ToString turns a DBNull cell into "", so a NULL first cell and an empty
            // result both come back as "".
            return table.Rows.Count > 0 && table.Columns.Count > 0 ? Convert.ToString(table.Rows[0][0]) : string.Empty;
        }

        public void ExecuteQueryUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            // The procedure runs through the adapter, and any rows it returns are discarded.
            Fill(parameters, storedProcedureName);
        }

        // The Zoho classes' procedure runner: positional arguments; an empty result keeps its columns.
        public DataTable ExecuteProcedure(string storedProcedureName, object[] args)
        {
            // Null args become an empty positional list, so every declared parameter is sent as
            // NULL.
            return FirstTable(Fill(null, storedProcedureName, args ?? new object[0]));
        }
    }
}
