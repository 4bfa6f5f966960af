/*
 * Gives the application one shared entry point for scheduling work on a Quartz scheduler that
 * Scheduler wraps. Each ScheduleTask overload picks a task key and a trigger key. The keys are
 * either the caller's names or generated from the job name, a timestamp and a random number. The
 * overload then has Scheduler build a job detail that carries the ISchedulerJob and a trigger of
 * the matching kind, and stores both. The returned trigger key is what UnscheduleTask takes, and
 * the task key is what DeleteJob takes. Any failure while scheduling is logged and then thrown
 * again to the caller.
 */
using System;
using System.Collections.Generic;

using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.PHome.Scheduler
{
    public class ScheduleManager
    {
        private Scheduler m_Scheduler;
        /// <summary>
        /// The single instance, created on the first GetInstance call and reused for every later
        /// call.
        /// </summary>
        private static ScheduleManager m_ScheduleManager;
        private Logger m_Logger; 
        private Settings m_Settings;
        private int m_ThreadCount;
        /// <summary>
        /// The Quartz job class set on every task detail; Quartz creates an instance of it at each
        /// firing, and that instance looks up and runs the caller's ISchedulerJob.
        /// </summary>
        private Type m_JobType;
        private Random rand;

        private ScheduleManager()
        {
            m_Logger = Logger.GetInstance();
            m_Settings = Settings.GetInstance();
            m_ThreadCount = m_Settings.SchedulerThreadPool;

            m_Scheduler = new Scheduler(m_ThreadCount);
            m_JobType = typeof(SchedulerJob);
            // Only the low 16 bits of the clock ticks seed the generator, so the seed lies between
            // 0 and 65535.
            rand = new Random((int)DateTime.Now.Ticks & 0xFFFF);
        }

        /// <summary>
        /// The first call builds the Scheduler, which reads the thread count from settings and
        /// opens the job store; later calls return that same object.
        /// </summary>
        public static ScheduleManager GetInstance()
        {
            if (m_ScheduleManager == null)
            {
                m_ScheduleManager = new ScheduleManager();
            }
            return m_ScheduleManager;
        }

        /// <summary>
        /// Tasks may be scheduled before this is called, but Quartz fires none of them until the
        /// scheduler is started.
        /// </summary>
        public void Start()
        {
            m_Scheduler.Start();
        }

        public void Stop()
        {
            m_Scheduler.Stop();
        }

        /// <summary>
        /// Counts task keys in the shared group, not triggers, so a task counts once however many
        /// times it repeats.
        /// </summary>
        public int GetScheduledTaskCount()
        {
            return m_Scheduler.GetScheduledTaskCount();
        }

        public List<string> GetJobNames()
        {
            return m_Scheduler.GetJobNames();
        }

        /// <summary>
        /// Takes the task key, not the trigger key that ScheduleTask returns.
        /// </summary>
        public bool DeleteJob(string jobName)
        {
            return m_Scheduler.DeleteTask(jobName);
        }

        /// <summary>
        /// Takes the trigger key exactly as ScheduleTask returned it, prefix included.
        /// </summary>
        public bool UnscheduleTask(string triggerName)
        {
            return m_Scheduler.UnscheduleTask(triggerName);
        }

        public string GetTimestamp(DateTime value)
        {
            // Gives 18 digits: four for the year, two each for month, day, hour, minute and
            // second, then four for ten-thousandths of a second.
            return value.ToString("yyyyMMddHHmmssffff");
        }

        public string GenerateRandomNumber()
        {
            // Random.Next yields a non-negative int below int.MaxValue, so the text is at most 10
            // digits.
            return rand.Next().ToString();
        }


        /// <summary>
        /// Fires the job once, as soon as the scheduler is running.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job)
        {
            return ScheduleTask(job, null, null, false);
        }

        /// <summary>
        /// With isUniqueName set, the caller's names are used as given, and both must be non-null.
        /// Otherwise the task key is the job name plus a timestamp and a random number, and the
        /// trigger key adds a prefix. The return value is the trigger key, which UnscheduleTask
        /// needs.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                // With caller names, uniqueness is the caller's job; a task key already in the
                // store makes Quartz's ScheduleJob throw, and the catch below logs and rethrows
                // it.
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    // For a job named "Backup", the key is "Backup" followed by the 18 timestamp
                    // digits and then up to 10 random digits. The random part keeps keys apart
                    // when two calls share a timestamp.
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    triggerKey = Scheduler.SimpleTriggerName + taskKey;
                }

                // The task detail holds the job object itself under Scheduler.SchedulerJobKey, and
                // SchedulerJob reads it from there when the trigger fires.
                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                // Builds a trigger that fires once, starting now.
                var trigger = Scheduler.CreateTrigger(triggerKey);

                // Scheduler.ScheduleTask returns the stored trigger's name, which is the same
                // triggerKey built above.
                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                // Also covers the null-name check above, so a missing name is logged before it
                // reaches the caller.
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }

        /// <summary>
        /// Starts now; a repeat interval of zero or less makes the job fire just once.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, int repeatCount, double repeatIntervalInSecs)
        {
            return ScheduleTask(job, repeatCount, repeatIntervalInSecs, null, null, false);
        }

        public string ScheduleTask(ISchedulerJob job, int repeatCount, double repeatIntervalInSecs, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    triggerKey = Scheduler.SimpleTriggerName + taskKey;
                }

                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                // With repeatCount 3 and an interval of 60 seconds, the job fires now and then
                // three more times, 60 seconds apart.
                var trigger = Scheduler.CreateTrigger(triggerKey, repeatCount, repeatIntervalInSecs);

                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }

        /// <summary>
        /// Starts at the given time, or now when it is null, and repeats as Scheduler.CreateTrigger
        /// sets out.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, DateTime? startTimeUTC, int repeatCount, double repeatIntervalInSecs)
        {
            return ScheduleTask(job, startTimeUTC, repeatCount, repeatIntervalInSecs, null, null, false);
        }

        /// <summary>
        /// startTimeUTC must be in UTC. If it is null, the trigger starts now.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, DateTime? startTimeUTC, int repeatCount, double repeatIntervalInSecs, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    triggerKey = Scheduler.SimpleTriggerName + taskKey;
                }

                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                // A start time in the past fires at once, or is handled by the misfire rule if it
                // is late by more than the store's threshold.
                var trigger = Scheduler.CreateTrigger(triggerKey, startTimeUTC, repeatCount, repeatIntervalInSecs);

                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }

        /// <summary>
        /// Like the start-time overload, but repeats stop at endTimeUTC even if repeats remain.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, DateTime? startTimeUTC, DateTime? endTimeUTC, int repeatCount, double repeatIntervalInSecs)
        {
            return ScheduleTask(job, startTimeUTC, endTimeUTC, repeatCount, repeatIntervalInSecs, null, null, false);
        }

        public string ScheduleTask(ISchedulerJob job, DateTime? startTimeUTC, DateTime? endTimeUTC, int repeatCount, double repeatIntervalInSecs, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    triggerKey = Scheduler.SimpleTriggerName + taskKey;
                }

                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                // A null endTimeUTC leaves the trigger with no end time, so only repeatCount
                // limits it.
                var trigger = Scheduler.CreateTrigger(triggerKey, startTimeUTC, endTimeUTC, repeatCount, repeatIntervalInSecs);

                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }

        /// <summary>
        /// Fires once after the sum of the three delays; each part may be fractional.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, double startAfterHour, double startAfterMins, double startAfterSecs)
        {
            return ScheduleTask(job, startAfterHour, startAfterMins, startAfterSecs, null, null, false);
        }
        public string ScheduleTask(ISchedulerJob job, double startAfterHour, double startAfterMins, double startAfterSecs, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    triggerKey = Scheduler.SimpleTriggerName + taskKey;
                }

                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                // For example, 1.5 hours, 0 minutes and 30 seconds start the job 1 hour 30 minutes
                // 30 seconds from now.
                var trigger = Scheduler.CreateTrigger(triggerKey, startAfterHour, startAfterMins, startAfterSecs);

                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }

        /// <summary>
        /// Delayed start plus repeats; the repeat rules match the repeatCount overloads above.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, double startAfterHour, double startAfterMins, double startAfterSecs, int repeatCount, double repeatIntervalInSecs)
        {
            return ScheduleTask(job, startAfterHour, startAfterMins, startAfterSecs, repeatCount, repeatIntervalInSecs, null, null, false);
        }


        public string ScheduleTask(ISchedulerJob job, double startAfterHour, double startAfterMins, double startAfterSecs, int repeatCount, double repeatIntervalInSecs, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    triggerKey = Scheduler.SimpleTriggerName + taskKey;
                }

                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                // The delay is measured from the moment the trigger is built, not from when the
                // scheduler starts.
                var trigger = Scheduler.CreateTrigger(triggerKey, startAfterHour, startAfterMins, startAfterSecs, repeatCount, repeatIntervalInSecs);

                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }

        /// <summary>
        /// cronSchedule must be a Quartz cron expression; an invalid one makes the trigger factory
        /// throw, and that is logged here.
        /// </summary>
        public string ScheduleTask(ISchedulerJob job, string cronSchedule)
        {
            return ScheduleTask(job, cronSchedule, null, null, false);
        }

        public string ScheduleTask(ISchedulerJob job, string cronSchedule, string taskName, string triggerName, bool isUniqueName)
        {
            string triggerKey = null;
            string taskKey = null;
            try
            {
                if (isUniqueName)
                {
                    if (taskName == null || triggerName == null)
                    {
                        throw new Exception("TaskName or triggerName cannot be null");
                    }
                    taskKey = taskName;
                    triggerKey = triggerName;
                }
                else
                {
                    var timestamp = GetTimestamp(DateTime.Now);
                    taskKey = job.GetName() + timestamp + GenerateRandomNumber();
                    // Cron triggers take a different prefix than simple ones, but both kinds live
                    // in the same group and are unscheduled the same way.
                    triggerKey = Scheduler.CronTriggerName + taskKey;
                }

                var task = Scheduler.CreateTaskDetail(job, taskKey, m_JobType);
                var trigger = Scheduler.CreateCronTrigger(triggerKey, cronSchedule);

                triggerKey = m_Scheduler.ScheduleTask(task, trigger);
            }
            catch (Exception e)
            {
                m_Logger.LogEvent(typeof(ScheduleManager), LogLevel.ERROR, "Problem while scheduling task: " + e.Message);
                throw e;
            }
            return triggerKey;
        }
    }
}
