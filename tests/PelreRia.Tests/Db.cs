using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreRia.Tests
{
    // Runs the tests' own setup and checks on the stand-in database that App.config names.
    internal static class Db
    {
        public static DataTable Sql(string sql, params object[] args)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i]);
                connection.Open();
                DataTable table = new DataTable();
                using (MySqlDataReader reader = command.ExecuteReader()) table.Load(reader);
                return table;
            }
        }
    }
}
