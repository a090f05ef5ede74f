using Npgsql;
using System.Configuration;
using System.Data;

namespace BusinessLogicLayer
{
    /// <summary>
    /// Reads the pending SMS and records their outcome in PostgreSQL (db/schema.sql), through the
    /// "SMSDatabase" connection string of the config file.
    /// </summary>
    public class EventTransactionBL
    {
        /// <summary>
        /// The first table holds every pending row (status 0) by Transaction_Id, with its gateway
        /// and, where the tray has a row, its Schedule_Date.
        /// </summary>
        public DataSet GetPendingSMS()
        {
            DataSet dsSMS = new DataSet();
            using (NpgsqlConnection connection = Connect())
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(@"SELECT t.transaction_id AS ""Transaction_Id"", t.tray_id AS ""TrayId"",
                    a.schedule_date AS ""Schedule_Date"", t.creation_date AS ""Creation_Date"", g.url AS ""URL"", g.user_name AS ""User_Name"",
                    g.password AS ""Password"", t.alert_to AS ""Alert_To"", t.message AS ""Message"", g.remark AS ""Remark"",
                    g.parameters AS ""Parameters"", t.guid AS ""GUID"", t.smstemplate_id AS ""SMSTemplate_Id""
                FROM event_transaction t
                JOIN sms_gateway g ON g.gateway_id = t.gateway_id
                LEFT JOIN alert_tray a ON a.tray_id = t.tray_id
                WHERE t.status = 0
                ORDER BY t.transaction_id", connection))
            {
                adapter.Fill(dsSMS);
            }
            return dsSMS;
        }

        /// <summary>
        /// Records the outcome of one SMS: 1 sent, 2 failed, -99 expired.
        /// </summary>
        public void UpdateTransaction(int transactionId, int status, string response)
        {
            ExecuteNonQuery("UPDATE event_transaction SET status = @p1, response = @p2 WHERE transaction_id = @p0", transactionId, status, response);
        }

        public void UpdateAlertTray(int trayId, int status, int isStarted, string remark)
        {
            ExecuteNonQuery("UPDATE alert_tray SET status = @p1, is_started = @p2, remark = @p3 WHERE tray_id = @p0", trayId, status, isStarted, remark);
        }

        private static NpgsqlConnection Connect()
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["SMSDatabase"].ConnectionString);
            connection.Open();
            return connection;
        }

        private static void ExecuteNonQuery(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = Connect())
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
