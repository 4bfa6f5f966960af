/*
 * Schedules three instances of GreetingJob on the shared ScheduleManager: one to run once, one
 * with a repeat count and interval, and one on a cron expression. It then lets them fire for five
 * seconds, prints the job names and task count, unschedules the cron job by its returned trigger
 * key and stops the manager.
 */
using System;
using System.Threading;

using Torritix.Services.PHome.Scheduler;

namespace Torritix.Services.PHome.Scheduler.Example
{
    /// <summary>
    /// Prints a line each time it runs. Quartz stores it serialized, so it must be serializable.
    /// </summary>
    [Serializable]
    public class GreetingJob : ISchedulerJob
    {
        private string m_Name;

        public GreetingJob(string name)
        {
            m_Name = name;
        }

        public string GetName() { return m_Name; }
        public string GetDescription() { return "Prints a greeting"; }
        public bool IsAborted() { return false; }

        public void Execute()
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + m_Name + " ran");
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            ScheduleManager manager = ScheduleManager.GetInstance();
            // Start comes before any scheduling, the same order the test fixture uses.
            manager.Start();

            manager.ScheduleTask(new GreetingJob("Once"));
            manager.ScheduleTask(new GreetingJob("Repeating"), 3, 1);
            // In Quartz cron the first field is seconds, so "0/2" fires every two seconds.
            string cronTrigger = manager.ScheduleTask(new GreetingJob("Cron"), "0/2 * * * * ?");

            Thread.Sleep(5000);
            Console.WriteLine("Jobs: " + string.Join(", ", manager.GetJobNames()));
            Console.WriteLine("Scheduled tasks: " + manager.GetScheduledTaskCount());

            // The cron job is removed by the trigger key that ScheduleTask returned.
            Console.WriteLine("Cron trigger unscheduled: " + manager.UnscheduleTask(cronTrigger));
            manager.Stop();
        }
    }
}
