/*
 * Tests the sending run end to end: each test fills the database with gateways and pending SMS,
 * runs SMSJob once and then checks the status of every transaction and the outbox file that the
 * local gateway program writes. The Gateway fixture is built once for the class and shared by all
 * its tests, while the SendingTests constructor runs before each test and empties the tables and
 * the outbox, so each test starts from transaction and gateway ids of 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SMSScheduler.Tests
{
    /// <summary>Runs the SMS gateway stand-in (stubs/SmsGateway) on a free local port.</summary>
    public class Gateway
    {
        public readonly string Url, Outbox = Path.GetTempFileName();

        public Gateway()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped again so the
            // gateway can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            Url = "http://localhost:" + port + "/";
            // Main never returns, so it runs on a background thread that does not keep the test
            // process alive.
            new Thread(() => SmsGateway.Program.Main(new[] { port, Outbox })) { IsBackground = true }.Start();
            // Gives the listener time to start before the first request.
            Thread.Sleep(500);
        }
    }

    public class SendingTests : IClassFixture<Gateway>
    {
        private readonly Gateway gateway;

        public SendingTests(Gateway gateway)
        {
            this.gateway = gateway;
            Database.Clear();
            File.WriteAllText(gateway.Outbox, "");
        }

        private void AddGateway(string parameters, string remark)
        {
            Database.Scalar("INSERT INTO sms_gateway (url, parameters, remark) VALUES (@p0, @p1, @p2)", gateway.Url, parameters, remark);
        }

        private void AddSMS(int trayId, string to, string message, string guid = "", string templateId = "", int gatewayId = 1, int ageInDays = 0)
        {
            // The age is subtracted as a number of days, so ageInDays 3 backdates creation_date by
            // three days.
            Database.Scalar("INSERT INTO event_transaction (tray_id, gateway_id, alert_to, message, guid, smstemplate_id, creation_date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, now() - @p6 * interval '1 day')",
                trayId, gatewayId, to, message, guid, templateId, ageInDays);
        }

        private static object[] Statuses()
        {
            // Relies on the identity restart in Database.Clear: ids run from 1 to the row count,
            // so the array is in insertion order.
            return Enumerable.Range(1, Convert.ToInt32(Database.Scalar("SELECT count(*) FROM event_transaction")))
                .Select(id => Database.Scalar("SELECT status FROM event_transaction WHERE transaction_id = @p0", id)).ToArray();
        }

        [Fact]
        public async Task TrayRulesDecideWhatIsSentExpiredOrLeftPending()
        {
            AddGateway("to=#to&message=#message", "thridParty");
            // With restarted identities these become tray 1 due tomorrow, tray 2 due a minute ago
            // and tray 3 unscheduled.
            Database.Scalar("INSERT INTO alert_tray (schedule_date) VALUES (now() + interval '1 day'), (now() - interval '1 minute'), (NULL)");
            // Tray 0 has no alert_tray row, so the left join gives it a null Schedule_Date.
            AddSMS(0, "100", "no tray");
            AddSMS(1, "101", "scheduled later");
            AddSMS(2, "102", "scheduled due");
            AddSMS(3, "103", "unscheduled fresh");
            AddSMS(3, "104", "unscheduled old", ageInDays: 3);
            AddSMS(0, "105", "after the expired one");

            await new SMSJob().Execute(null);

            // Only the tray 1 SMS stays pending, and the three-day-old unscheduled one is expired
            // (-99), while the SMS after it is still sent.
            Assert.Equal(new object[] { 1, 0, 1, 1, -99, 1 }, Statuses());
            Assert.Equal(new[] { "100\tno tray", "102\tscheduled due", "103\tunscheduled fresh", "105\tafter the expired one" }, File.ReadAllLines(gateway.Outbox));
            // Exactly two tray rows are expected to be marked started.
            Assert.Equal(2L, Database.Scalar("SELECT count(*) FROM alert_tray WHERE status = 1 AND is_started = 1 AND remark = 'SMS Sending Start Successfully'"));
        }

        [Fact]
        public async Task ARefusalIsRecordedWithTheGatewaysAnswer()
        {
            AddGateway("to=#to&message=#message&guid=#GUID&templateid=#templateid", "template");
            // An empty number makes the gateway refuse with status 200 and an error body.
            AddSMS(0, "", "no number");

            await new SMSJob().Execute(null);

            // The refusal counts as failed (2), and the gateway's text is stored verbatim as the
            // response.
            Assert.Equal(new object[] { 2 }, Statuses());
            Assert.Equal("Error: to and message are required", Database.Scalar("SELECT response FROM event_transaction"));
            Assert.Empty(File.ReadAllLines(gateway.Outbox));
        }

        [Fact]
        public async Task EachStyleArrivesAtTheGatewayAsSent()
        {
            AddGateway("apikey=KEY1&senderid=NWIND", "json");
            AddGateway("to=#to&message=#message", "thridParty");
            AddGateway("to=#to&message=#message&guid=#GUID&templateid=#templateid", "template");
            AddSMS(0, "201", "json hello", gatewayId: 1);
            // The message is stored as Base64 and is expected to arrive at the gateway decoded.
            AddSMS(0, "202", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Grüße")), gatewayId: 2);
            AddSMS(0, "203", "template hello", "g-1", "42", gatewayId: 3);
            AddSMS(0, "204", "Test", gatewayId: 2);
            // These characters must survive being put into the query string of the request.
            AddSMS(0, "205", "50% off & more = #1", gatewayId: 2);
            // The literal #GUID in the message text must not be replaced by the row's guid.
            AddSMS(0, "206", "A&B #GUID 100%", "g-2", "7", gatewayId: 3);
            // The newline in this message makes ReadAllLines split its outbox line in two, which
            // is why the expected array has eight entries for seven SMS.
            AddSMS(0, "207", "say \"hi\" \\o/\nline two", gatewayId: 1);

            await new SMSJob().Execute(null);

            Assert.Equal(new object[] { 1, 1, 1, 1, 1, 1, 1 }, Statuses());
            // Each line is number, message and then the extra fields: apikey and senderid for
            // JSON, the query keys besides to and message for the query styles.
            Assert.Equal(new[] { "201\tjson hello\tapikey=KEY1\tsenderid=NWIND", "202\tGrüße", "203\ttemplate hello\tguid=g-1\ttemplateid=42",
                "204\tTest", "205\t50% off & more = #1", "206\tA&B #GUID 100%\tguid=g-2\ttemplateid=7", "207\tsay \"hi\" \\o/", "line two\tapikey=KEY1\tsenderid=NWIND" },
                File.ReadAllLines(gateway.Outbox));
        }

        [Fact]
        public void IsBase64AcceptsOnlyStrictPaddedBase64()
        {
            Assert.True(SMSUtilities.IsBase64("R3LDvMOfZQ=="));
            Assert.False(SMSUtilities.IsBase64(""));
            Assert.False(SMSUtilities.IsBase64("abc"));
            // Rejects input that is unpadded, has trailing spaces or holds a character outside the
            // Base64 alphabet.
            Assert.False(SMSUtilities.IsBase64("YWJj    "));
            Assert.False(SMSUtilities.IsBase64("ab$c"));
        }
    }
}
