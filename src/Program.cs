/*
 * Logs a start line, then runs SMSScheduler as a Windows service; ServiceBase.Run blocks until
 * that service stops.
 */
using System.ServiceProcess;

namespace SMSScheduler
{
    static class Program
    {
        static void Main()
        {
            SMSUtilities.WriteToFile("SMS service Start");
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SMSScheduler()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
