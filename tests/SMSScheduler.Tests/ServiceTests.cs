/*
 * Checks the service wiring around the sending run: that JobScheduler.Start puts SMSJob on the
 * default Quartz scheduler, that EventTransactionBL returns pending rows with the columns SMSJob
 * reads, that the daily log file grows, and that installutil would find the service installer. The
 * tests clear the database themselves and run one at a time, because the scheduler is the shared
 * default instance.
 */
using BusinessLogicLayer;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Triggers;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Xunit;

namespace SMSScheduler.Tests
{
    public class ServiceTests
    {
        [Fact]
        public async Task StartSchedulesSMSJobNowAndEveryTenSeconds()
        {
            // An empty database leaves the job that fires during this test nothing to send.
            Database.Clear();
            JobScheduler.Start();
            IScheduler scheduler = await StdSchedulerFactory.GetDefaultScheduler();
            try
            {
                var trigger = (ISimpleTrigger)await scheduler.GetTrigger(new TriggerKey("trigger1", "group1"));
                Assert.True(scheduler.IsStarted);
                Assert.Equal(typeof(SMSJob), (await scheduler.GetJobDetail(trigger.JobKey)).JobType);
                Assert.Equal(TimeSpan.FromSeconds(10), trigger.RepeatInterval);
                Assert.Equal(SimpleTriggerImpl.RepeatIndefinitely, trigger.RepeatCount);
                // Polls for up to 50 × 100 ms = 5 seconds until the trigger has fired once, which
                // shows it starts at once and does not wait for the first interval.
                for (int i = 0; i < 50 && (await scheduler.GetTrigger(trigger.Key)).GetPreviousFireTimeUtc() == null; i++)
                {
                    await Task.Delay(100);
                }
                Assert.NotNull((await scheduler.GetTrigger(trigger.Key)).GetPreviousFireTimeUtc());
            }
            finally
            {
                // Waits for running jobs and stops the shared scheduler so a later Start gets a
                // fresh one.
                await scheduler.Shutdown(true);
            }
        }

        [Fact]
        public void PendingRowComesBackWithItsColumnsUntilUpdated()
        {
            Database.Clear();
            Database.Scalar("INSERT INTO sms_gateway (url, user_name, password, parameters, remark) VALUES ('http://localhost:1/', 'u', 'p', 'to=#to', 'template')");
            // No tray_id is given, so the row is expected to come back with TrayId 0 and, without
            // a matching alert_tray row, a null Schedule_Date.
            Database.Scalar("INSERT INTO event_transaction (gateway_id, alert_to, message, guid, smstemplate_id) VALUES (1, '9990001111', 'Hello', 'g-1', '7')");
            var eventTransactionBL = new EventTransactionBL();

            DataTable pending = eventTransactionBL.GetPendingSMS().Tables[0];
            Assert.Equal(new[] { "Transaction_Id", "TrayId", "Schedule_Date", "Creation_Date", "URL", "User_Name", "Password", "Alert_To",
                "Message", "Remark", "Parameters", "GUID", "SMSTemplate_Id" }, pending.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            DataRow row = pending.Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { 1, 0, DBNull.Value, "http://localhost:1/", "9990001111", "Hello", "template", "g-1", "7" },
                new[] { row["Transaction_Id"], row["TrayId"], row["Schedule_Date"], row["URL"], row["Alert_To"], row["Message"], row["Remark"], row["GUID"], row["SMSTemplate_Id"] });

            eventTransactionBL.UpdateTransaction(1, 1, "Sms Send Successfully");
            // GetPendingSMS filters on status 0, so a status of 1 takes the row out of the pending
            // set.
            Assert.Empty(eventTransactionBL.GetPendingSMS().Tables[0].Rows);
            Assert.Equal("Sms Send Successfully", Database.Scalar("SELECT response FROM event_transaction WHERE status = 1"));
        }

        [Fact]
        public void WriteToFileAddsLinesToTheDaysLog()
        {
            // GUIDs make the lines unique, since the day's log file collects lines from every
            // earlier run.
            string first = "first " + Guid.NewGuid(), second = "second " + Guid.NewGuid();
            SMSUtilities.WriteToFile(first);
            SMSUtilities.WriteToFile(second);
            // Builds the same path WriteToFile is expected to use, with the slashes of the short
            // date turned into underscores.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".txt");
            string[] lines = File.ReadAllLines(log);
            // Only the last two lines are compared, because earlier lines of the day stay in the
            // file.
            Assert.Equal(new[] { first, second }, lines.Skip(lines.Length - 2));
        }

        [Fact]
        public void InstallutilFindsTheServiceInstaller()
        {
            // Finds the installer the way installutil does, by its RunInstaller(true) attribute,
            // and there must be exactly one such type.
            Type type = typeof(SMSJob).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            var installer = (Installer)Activator.CreateInstance(type);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("NorthwindSMSService", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }
    }
}
