/*
 * Is the job class Quartz creates at each firing: it takes the caller's ISchedulerJob from the
 * merged data map and runs it synchronously.
 */
using System;
using System.Threading.Tasks;

using Torritix.Services.PHome.Log;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Simpl;
using Quartz.Impl.AdoJobStore;

namespace Torritix.Services.PHome.Scheduler
{
    [Serializable]
    public class SchedulerJob: IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                var schedulerJob = (ISchedulerJob) context.MergedJobDataMap.Get(Scheduler.SchedulerJobKey);            
                schedulerJob.Execute();
            }
            catch (Exception e)
            {
                Logger logger = Logger.GetInstance();
                // A failed cast or lookup lands here just as an exception from the job does; each
                // is logged, then wrapped for Quartz.
                logger.LogEvent(this.GetType().Name, LogLevel.ERROR, "Caught unhandled exception in scheduled task: " + e.Message + " " + e.StackTrace);                
                Exception jobEx = new Exception("Class must extends ISchedulerJob: " + e.Message);
                throw new JobExecutionException(jobEx);
            }
            return Task.CompletedTask;
        }
    }
}
