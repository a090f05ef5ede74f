using Npgsql;
using System.Configuration;
using Xunit;

// The tests share one database and the default scheduler, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMSScheduler.Tests
{
    /// <summary>Runs the tests' own SQL on the database that App.config names.</summary>
    static class Database
    {
        public static void Clear()
        {
            Scalar("TRUNCATE event_transaction, alert_tray, sms_gateway RESTART IDENTITY");
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["SMSDatabase"].ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
