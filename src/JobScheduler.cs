/*
 * Creates Quartz's default scheduler, starts it, and schedules SMSJob to fire at once and then
 * every ten seconds without end.
 */
using Quartz;
using Quartz.Impl;

namespace SMSScheduler
{
    public class JobScheduler
    {
        public static void Start()
        {
            SMSUtilities.WriteToFile("SMS service JobScheduler  Start");
            // Result blocks the calling OnStart until the scheduler has been created.
            IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
            scheduler.Start();
            IJobDetail job = JobBuilder.Create<SMSJob>().Build();
            ITrigger trigger = TriggerBuilder.Create().WithIdentity("trigger1", "group1").StartNow().WithSimpleSchedule(x => x.WithIntervalInSeconds(10).RepeatForever()).Build();  
            scheduler.ScheduleJob(job, trigger);
        }
    }
}
