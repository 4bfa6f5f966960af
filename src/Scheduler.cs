/*
 * Configures a Quartz scheduler that stores its jobs and triggers in a SQLite database in the
 * application folder and runs them on a fixed-size thread pool. It offers blocking wrappers over
 * the scheduler's asynchronous calls and static factories for task details and triggers. Every job
 * and trigger is placed in the one group JobGroupName, and all lookups by name assume that group.
 * The factories only build objects, and ScheduleTask stores them. Start must run before any stored
 * trigger fires.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

using Torritix.Services.PHome.Log;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Simpl;
using Quartz.Impl.AdoJobStore;
using Quartz.Impl.Triggers;

namespace Torritix.Services.PHome.Scheduler
{
    public class Scheduler
    {
        private static string ThreadPoolType = "Quartz.Simpl.SimpleThreadPool, Quartz";
        private static string ThreadPoolThreadPriority = "Normal";
        private static string SchedulerInstanceName = "PHOMEScheduler";
        private static string SchedulerInstanceId = "PHOMESchedulerOne";

        /// <summary>
        /// JobStoreTX keeps jobs and triggers in the database rather than in memory, so scheduled
        /// tasks remain after the process restarts.
        /// </summary>
        private static string JobStoreType = "Quartz.Impl.AdoJobStore.JobStoreTX, Quartz";
        /// <summary>
        /// With useProperties off and the binary serializer, the job data map may hold objects such
        /// as the ISchedulerJob, not only strings.
        /// </summary>
        private static string UseProperties = "false";
        private static string SerializerType = "binary";
        
        private static string DataSource = "default";
        private static string TablePrefix = "QRTZ_";
        private static string LockHandlerType = "Quartz.Impl.AdoJobStore.UpdateLockRowSemaphore, Quartz";
        private static string DriverDelegateType = "Quartz.Impl.AdoJobStore.SQLiteDelegate, Quartz";
        /// <summary>
        /// The database file is Quartz.s3db in the application's startup folder; the QRTZ_ tables
        /// must already exist there.
        /// </summary>
        private static string DataSourceConnectionString = "Data Source=" + Path.Combine(System.Windows.Forms.Application.StartupPath, "Quartz.s3db");
        private static string DataSourceProvider = "SQLite";

        /// <summary>
        /// The one group for every job and trigger; name lookups, counts and deletes all search
        /// only this group.
        /// </summary>
        public static string JobGroupName = "PHOMEJobGroupName";
        /// <summary>
        /// Key in each job's data map under which the caller's ISchedulerJob is stored and later
        /// read by SchedulerJob.
        /// </summary>
        public static string SchedulerJobKey = "PHOMEJob";
        /// <summary>
        /// Prefix for generated names of simple triggers; CronTriggerName plays the same part for
        /// cron triggers.
        /// </summary>
        public static string SimpleTriggerName = "PHOMESimpleTrigger";
        public static string CronTriggerName = "PHOMECronTrigger";

        private IScheduler m_Scheduler;
        private Type m_TaskType;

        public Scheduler(int threadCount)
        {
            m_TaskType = typeof(SchedulerJob);
            Initialize(threadCount);
        }

        private void Initialize(int threadCount)
        {            
            NameValueCollection properties = new NameValueCollection();
            properties["quartz.threadPool.type"] = ThreadPoolType;
            properties["quartz.threadPool.threadCount"] = threadCount.ToString();
            properties["quartz.threadPool.threadPriority"] = ThreadPoolThreadPriority;
            properties["quartz.scheduler.instanceName"] = SchedulerInstanceName;
            properties["quartz.scheduler.instanceId"] = SchedulerInstanceId;
            properties["quartz.jobStore.type"] = JobStoreType;
            properties["quartz.jobStore.useProperties"] = UseProperties;
            properties["quartz.serializer.type"] = SerializerType;
            properties["quartz.jobStore.dataSource"] = DataSource;
            properties["quartz.jobStore.tablePrefix"] = TablePrefix;
            properties["quartz.jobStore.lockHandler.type"] = LockHandlerType;
            properties["quartz.jobStore.driverDelegateType"] = DriverDelegateType;
            // Quartz reads this threshold in milliseconds, so a trigger counts as misfired only
            // when it is more than 10 minutes late.
            properties["quartz.jobStore.misfireThreshold"] = "600000";
            properties["quartz.dataSource.default.connectionString"] = DataSourceConnectionString;
            properties["quartz.dataSource.default.provider"] = DataSourceProvider;
            StdSchedulerFactory factory = new StdSchedulerFactory();
            factory.Initialize(properties);
            // Blocks until the factory has built the scheduler, so the constructor returns only
            // once the scheduler exists.
            m_Scheduler = factory.GetScheduler().GetAwaiter().GetResult();
        }

        public void Start()
        {
            // The IsStarted check makes a second Start call do nothing.
            if (!m_Scheduler.IsStarted)
            {
                m_Scheduler.Start().GetAwaiter().GetResult();
            }
        }

        public void Stop()
        {
            if (!m_Scheduler.IsShutdown)
            {
                // Passing false means shutdown does not wait for running jobs to finish.
                m_Scheduler.Shutdown(false).GetAwaiter().GetResult();
            }
        }

        public List<string> GetJobNames()
        {
            List<string> jobNames = new List<string>();
            // Returns task keys only from JobGroupName; jobs in any other group are left out.
            List<JobKey> jobKeys = m_Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(JobGroupName)).GetAwaiter().GetResult().ToList();
            foreach (var key in jobKeys)
            {
                jobNames.Add(key.Name);
            }
            return jobNames;
        }

        public List<string> GetTriggerNames()
        {
            List<string> triggerNames = new List<string>();
            // Every trigger is created in JobGroupName, so that is the group looked up here.
            List<TriggerKey> triggerKeys = m_Scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.GroupEquals(JobGroupName)).GetAwaiter().GetResult().ToList();
            foreach (var key in triggerKeys)
            {
                triggerNames.Add(key.Name);
            }
            return triggerNames;
        }

        public bool DeleteTask(string jobName)
        {
            // Quartz removes the job together with every trigger attached to it.
            return m_Scheduler.DeleteJob(new JobKey(jobName, JobGroupName)).GetAwaiter().GetResult();
        }

        public bool UnscheduleTask(string triggerName)
        {
            // Removes the one trigger named; the name must include its prefix when it was
            // generated.
            return m_Scheduler.UnscheduleJob(new TriggerKey(triggerName, JobGroupName)).GetAwaiter().GetResult();
        }

        public string ScheduleTask(JobDetailImpl task, ITrigger trigger)
        {
            m_Scheduler.ScheduleJob(task, trigger).GetAwaiter().GetResult();
            // The trigger's own name is returned so that callers can unschedule it later.
            return trigger.Key.Name;
        }

        /// <summary>
        /// The number of tasks scheduled in JobGroupName.
        /// </summary>
        public int GetScheduledTaskCount()
        {
            return m_Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(JobGroupName)).GetAwaiter().GetResult().Count;
        }

        /// <summary>
        /// Quartz creates an instance of type at each firing, and job is kept in the data map for
        /// that instance to run.
        /// </summary>
        public static JobDetailImpl CreateTaskDetail(ISchedulerJob job, string key, Type type)
        {
            var jobDetail = new JobDetailImpl();
            jobDetail.Name = key;
            jobDetail.JobType = type;
            jobDetail.Group = JobGroupName;
            jobDetail.JobDataMap.Add(SchedulerJobKey, job);
            return jobDetail;
        }

        /// <summary>
        /// With no repeat interval set, the trigger fires a single time, at its start time.
        /// </summary>
        public static SimpleTriggerImpl CreateTrigger(string key)
        {
            SimpleTriggerImpl trigger = new SimpleTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            // If the firing is missed by more than the misfire threshold, Quartz moves it to the
            // next slot and keeps the repeats that remain.
            trigger.MisfireInstruction = MisfireInstruction.SimpleTrigger.RescheduleNextWithRemainingCount;
            trigger.StartTimeUtc = DateTime.UtcNow;
            return trigger;
        }

        public static SimpleTriggerImpl CreateTrigger(string key, double startAfterHour, double startAfterMins, double startAfterSecs)
        {
            SimpleTriggerImpl trigger = new SimpleTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            trigger.MisfireInstruction = MisfireInstruction.SimpleTrigger.RescheduleNextWithRemainingCount;       
            // The three delays are added to the current UTC time, so 0, 90 and 0 start the trigger
            // 1 hour 30 minutes from now.
            trigger.StartTimeUtc = DateTime.UtcNow + TimeSpan.FromHours(startAfterHour) + TimeSpan.FromMinutes(startAfterMins) + TimeSpan.FromSeconds(startAfterSecs);
            return trigger;
        }

        public static SimpleTriggerImpl CreateTrigger(string key, double startAfterHour, double startAfterMins, double startAfterSecs, int repeatCount, double repeatInterval)
        {
            SimpleTriggerImpl trigger = new SimpleTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            trigger.MisfireInstruction = MisfireInstruction.SimpleTrigger.RescheduleNextWithRemainingCount;
            // An interval of zero or less leaves the repeat settings unset, so repeatCount is
            // ignored and the trigger fires once.
            if (repeatInterval > 0)
            {
                trigger.RepeatInterval = TimeSpan.FromSeconds(repeatInterval);
                // A repeat count of zero or less with a positive interval makes the trigger repeat
                // without end.
                if (repeatCount <= 0)
                {
                    trigger.RepeatCount = SimpleTriggerImpl.RepeatIndefinitely;
                }
                else
                {
                    // The trigger fires repeatCount + 1 times in all: the first firing and then
                    // the repeats.
                    trigger.RepeatCount = repeatCount;
                }
            }
            trigger.StartTimeUtc = DateTime.UtcNow + TimeSpan.FromHours(startAfterHour) + TimeSpan.FromMinutes(startAfterMins) + TimeSpan.FromSeconds(startAfterSecs);
            return trigger;
        }

        public static SimpleTriggerImpl CreateTrigger(string key, int repeatCount, double repeatIntervalInSecs)
        {
            SimpleTriggerImpl trigger = new SimpleTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            // Starts at once; the repeat rules below are the same as in the delayed overload.
            trigger.StartTimeUtc = DateTime.UtcNow;            
            trigger.MisfireInstruction = MisfireInstruction.SimpleTrigger.RescheduleNextWithRemainingCount;         
            if (repeatIntervalInSecs > 0)
            {
                trigger.RepeatInterval = TimeSpan.FromSeconds(repeatIntervalInSecs);
                if (repeatCount <= 0)
                {
                    trigger.RepeatCount = SimpleTriggerImpl.RepeatIndefinitely;
                }
                else
                {
                    trigger.RepeatCount = repeatCount;
                }
            }
            return trigger;
        }

        public static SimpleTriggerImpl CreateTrigger(string key, DateTime? startTime, int repeatCount, double repeatIntervalInSecs)
        {
            SimpleTriggerImpl trigger = new SimpleTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            trigger.MisfireInstruction = MisfireInstruction.SimpleTrigger.RescheduleNextWithRemainingCount;
            // With no start time, the trigger starts now.
            trigger.StartTimeUtc = startTime ?? DateTime.UtcNow;
            if (repeatIntervalInSecs > 0)
            {
                trigger.RepeatInterval = TimeSpan.FromSeconds(repeatIntervalInSecs);
                if (repeatCount <= 0)
                {
                    trigger.RepeatCount = SimpleTriggerImpl.RepeatIndefinitely;
                }
                else
                {
                    trigger.RepeatCount = repeatCount;
                }
            }
            return trigger;
        }

        public static SimpleTriggerImpl CreateTrigger(string key, DateTime? startTime, DateTime? endTime, int repeatCount, double repeatIntervalInSecs)
        {
            SimpleTriggerImpl trigger = new SimpleTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            trigger.MisfireInstruction = MisfireInstruction.SimpleTrigger.RescheduleNextWithRemainingCount;
            trigger.StartTimeUtc = startTime ?? DateTime.UtcNow;
            // Once the end time passes, Quartz stops firing even when repeats remain; null sets no
            // limit.
            trigger.EndTimeUtc = endTime;
            if (repeatIntervalInSecs > 0)
            {
                trigger.RepeatInterval = TimeSpan.FromSeconds(repeatIntervalInSecs);
                if (repeatCount <= 0)
                {
                    trigger.RepeatCount = SimpleTriggerImpl.RepeatIndefinitely;
                }
                else
                {
                    trigger.RepeatCount = repeatCount;
                }
            }
            return trigger;
        }

        public static CronTriggerImpl CreateCronTrigger(string key, string cronSchedule)
        {
            CronTriggerImpl trigger = new CronTriggerImpl();
            trigger.Name = key;
            trigger.Group = JobGroupName;
            // The expression is checked when it is assigned, so an invalid cron string throws
            // here, before anything is stored.
            trigger.CronExpressionString = cronSchedule;
            // After a missed cron firing, the job runs once right away and then keeps to the
            // schedule.
            trigger.MisfireInstruction = MisfireInstruction.CronTrigger.FireOnceNow; 
            return trigger;
        }
    }
}
