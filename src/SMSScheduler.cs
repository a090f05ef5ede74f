/*
 * Windows service whose start logs a line and calls JobScheduler.Start, after which Quartz runs
 * SMSJob every ten seconds in the background.
 */
using System.ServiceProcess;

namespace SMSScheduler
{
    public partial class SMSScheduler : ServiceBase
    {
        public SMSScheduler()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            SMSUtilities.WriteToFile("SMS service OnStart");
            JobScheduler.Start();
        }

        protected override void OnStop()
        {
        }
    }
}
