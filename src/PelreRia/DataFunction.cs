using System;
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
            DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
            return connection;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name.Trim().TrimStart('@');
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private DataSet Fill(SqlParameter[] parameters, string storedProcedureName)
        {
            using (DbConnection connection = Open())
            using (DbCommand command = CreateCommand(connection, storedProcedureName))
            {
                foreach (SqlParameter parameter in parameters)
                {
                    AddParameter(command, parameter.ParameterName, parameter.Value);
                }
                DbDataAdapter adapter = DbProviderFactories.GetFactory(settings.ProviderName).CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet dataset = new DataSet();
                adapter.Fill(dataset);
                return dataset;
            }
        }

        public DataSet GetDatasetUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            return Fill(parameters, storedProcedureName);
        }

        public DataTable GettingDatasetUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            DataSet dataset = Fill(parameters, storedProcedureName);
            return dataset.Tables.Count > 0 ? dataset.Tables[0] : new DataTable();
        }

        public string GettingScalarValueUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            DataTable table = GettingDatasetUsingParameter(parameters, storedProcedureName);
            return table.Rows.Count > 0 && table.Columns.Count > 0 ? Convert.ToString(table.Rows[0][0]) : string.Empty;
        }

        public void ExecuteQueryUsingParameter(SqlParameter[] parameters, string storedProcedureName)
        {
            Fill(parameters, storedProcedureName);
        }

        // Runs a procedure with its arguments in the order of its declared parameters; trailing
        // parameters left out get NULL. More arguments than parameters throw ArgumentException
        // before anything runs. An empty result keeps its columns.
        public DataTable ExecuteProcedure(string storedProcedureName, object[] args)
        {
            SqlParameter[] parameters;
            using (DbConnection connection = Open())
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT p.PARAMETER_NAME FROM INFORMATION_SCHEMA.ROUTINES r LEFT JOIN INFORMATION_SCHEMA.PARAMETERS p"
                    + " ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME AND p.PARAMETER_MODE IS NOT NULL"
                    + " WHERE (r.ROUTINE_SCHEMA = @db OR r.ROUTINE_CATALOG = @db) AND r.ROUTINE_NAME = @name ORDER BY p.ORDINAL_POSITION";
                AddParameter(command, "db", connection.Database);
                AddParameter(command, "name", storedProcedureName);
                DataTable names = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    names.Load(reader);
                }
                int count = names.Select("PARAMETER_NAME IS NOT NULL").Length;
                if (names.Rows.Count > 0 && (args ?? new object[0]).Length > count)
                {
                    throw new ArgumentException(storedProcedureName + " takes " + count + " arguments, not " + args.Length + ".");
                }
                parameters = new SqlParameter[count];
                for (int i = 0; i < count; i++)
                {
                    parameters[i] = new SqlParameter { ParameterName = Convert.ToString(names.Rows[i][0]), Value = args != null && i < args.Length ? args[i] : null };
                }
            }
            return GettingDatasetUsingParameter(parameters, storedProcedureName);
        }
    }
}
