/*
 * Runs integration tests against a single started ScheduleManager backed by Quartz and a SQLite
 * job store. RecordingJob counts its own runs in a static map, and the tests poll that map until
 * the expected number of firings appears. The map and the scheduler are shared by all tests, so
 * each test uses its own job name and checks only the runs of that name. Other tests call static
 * trigger builders on Scheduler directly, read PHome.log, or query the database file to confirm
 * where jobs and errors end up.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Torritix.Services.PHome.Scheduler;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Triggers;
using Xunit;

namespace Torritix.Services.PHome.Scheduler.Tests
{
    /// <summary>
    /// Counts its runs in a static map, since Quartz runs a deserialized copy on its own threads.
    /// </summary>
    [Serializable]
    public class RecordingJob : ISchedulerJob
    {
        /// <summary>
        /// Counts are keyed by job name and live for the whole test run, so two tests must never
        /// reuse a name.
        /// </summary>
        private static ConcurrentDictionary<string, int> m_Runs = new ConcurrentDictionary<string, int>();
        private string m_Name;
        private bool m_Throws;

        public RecordingJob(string name, bool throws = false)
        {
            m_Name = name;
            m_Throws = throws;
        }

        public string GetName() { return m_Name; }
        public string GetDescription() { return m_Name; }
        public bool IsAborted() { return false; }

        public void Execute()
        {
            // The run is counted before the throw, so a failing job still shows up as run.
            m_Runs.AddOrUpdate(m_Name, 1, (name, runs) => runs + 1);
            if (m_Throws)
            {
                throw new InvalidOperationException(m_Name + " failed");
            }
        }

        public static int Runs(string name)
        {
            int runs;
            // A name that has never run returns 0 rather than failing.
            return m_Runs.TryGetValue(name, out runs) ? runs : 0;
        }
    }

    /// <summary>
    /// ScheduleManager is one per process and a stopped Quartz scheduler cannot start again, so
    /// every test shares one started instance over a fresh copy of the built Quartz.s3db.
    /// </summary>
    public class SchedulerFixture : IDisposable
    {
        public ScheduleManager Manager;
        public IScheduler Quartz;

        public SchedulerFixture()
        {
            // The overwrite flag replaces any database from a previous run, so the tests start
            // with no stored jobs left over.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Quartz.s3db"), Path.Combine(Application.StartupPath, "Quartz.s3db"), true);
            // Deleting the old log means ReadLog sees only lines written in this run.
            File.Delete(Path.Combine(Application.StartupPath, "PHome.log"));
            Manager = ScheduleManager.GetInstance();
            Manager.Start();
            // The underlying Quartz scheduler is looked up by name so the tests can read its state
            // and metadata directly.
            Quartz = SchedulerRepository.Instance.Lookup("PHOMEScheduler", CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Manager.Stop();
            // Shutdown is checked after Stop, because a stopped scheduler cannot be restarted.
            Assert.True(Quartz.IsShutdown);
        }
    }

    public class ScheduleManagerTests : IClassFixture<SchedulerFixture>
    {
        private SchedulerFixture m_Fixture;
        private ScheduleManager m_Manager;

        public ScheduleManagerTests(SchedulerFixture fixture)
        {
            m_Fixture = fixture;
            m_Manager = fixture.Manager;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 50 ms, about 10 seconds, and stops early once the condition
            // holds.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            // The condition is checked once more, so the result reflects the state at the moment
            // the wait ends.
            return condition();
        }

        private static string ReadLog()
        {
            string path = Path.Combine(Application.StartupPath, "PHome.log");
            if (!File.Exists(path))
            {
                // A missing log reads as empty, so Contains checks fail instead of throwing.
                return "";
            }
            // Shared for writing, so that a job logging meanwhile is not refused.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void GetInstanceStartsOneSchedulerWithTheConfiguredThreadCount()
        {
            Assert.Same(m_Manager, ScheduleManager.GetInstance());
            Assert.True(m_Fixture.Quartz.IsStarted);
            // The test expects a pool of three worker threads.
            Assert.Equal(3, m_Fixture.Quartz.GetMetaData().GetAwaiter().GetResult().ThreadPoolSize);
        }

        [Fact]
        public void RunsOnceNow()
        {
            m_Manager.ScheduleTask(new RecordingJob("Once"));
            Assert.True(WaitFor(() => RecordingJob.Runs("Once") == 1));
        }

        [Fact]
        public void RunsAfterADelay()
        {
            // The 1.5-second delay is why the count is still 0 just after scheduling.
            m_Manager.ScheduleTask(new RecordingJob("Delayed"), 0, 0, 1.5);
            Assert.Equal(0, RecordingJob.Runs("Delayed"));
            Assert.True(WaitFor(() => RecordingJob.Runs("Delayed") == 1));
        }

        [Fact]
        public void RepeatsFromNow()
        {
            // Two repeats plus the first firing make 3 runs, one every 0.2 s.
            m_Manager.ScheduleTask(new RecordingJob("Repeating"), 2, 0.2);
            Assert.True(WaitFor(() => RecordingJob.Runs("Repeating") == 3));
        }

        [Fact]
        public void RepeatRulesGiveOneFiringOrForever()
        {
            // Each pair of asserts checks the same rule on a different overload: a zero interval
            // gives a single firing whatever the count, and a zero count with a nonzero interval
            // repeats forever.
            Assert.Equal(0, Scheduler.CreateTrigger("one", 5, 0).RepeatCount);
            Assert.Equal(SimpleTriggerImpl.RepeatIndefinitely, Scheduler.CreateTrigger("forever", 0, 1).RepeatCount);
            Assert.Equal(0, Scheduler.CreateTrigger("one", 0, 0, 0, 5, 0).RepeatCount);
            Assert.Equal(SimpleTriggerImpl.RepeatIndefinitely, Scheduler.CreateTrigger("forever", 0, 0, 0, 0, 1).RepeatCount);
            Assert.Equal(0, Scheduler.CreateTrigger("one", (DateTime?)null, 5, 0).RepeatCount);
            Assert.Equal(SimpleTriggerImpl.RepeatIndefinitely, Scheduler.CreateTrigger("forever", (DateTime?)null, 0, 1).RepeatCount);
            Assert.Equal(0, Scheduler.CreateTrigger("one", null, null, 5, 0).RepeatCount);
            Assert.Equal(SimpleTriggerImpl.RepeatIndefinitely, Scheduler.CreateTrigger("forever", null, null, 0, 1).RepeatCount);
        }

        [Fact]
        public void RepeatsAfterADelay()
        {
            // After a 1.5 s delay, one repeat at 0.2 s adds to the first firing, giving 2 runs.
            m_Manager.ScheduleTask(new RecordingJob("DelayedRepeating"), 0, 0, 1.5, 1, 0.2);
            Assert.Equal(0, RecordingJob.Runs("DelayedRepeating"));
            Assert.True(WaitFor(() => RecordingJob.Runs("DelayedRepeating") == 2));
        }

        [Fact]
        public void RepeatsFromAStartTimeOrFromNowWhenItIsNull()
        {
            m_Manager.ScheduleTask(new RecordingJob("FromStart"), DateTime.UtcNow.AddSeconds(1), 1, 0.2);
            m_Manager.ScheduleTask(new RecordingJob("FromNull"), (DateTime?)null, 1, 0.2);
            Assert.True(WaitFor(() => RecordingJob.Runs("FromStart") == 2));
            Assert.True(WaitFor(() => RecordingJob.Runs("FromNull") == 2));
        }

        [Fact]
        public void RepeatsOnlyInsideTheWindow()
        {
            // A 1.2 s window at 0.5 s steps allows firings at 0, 0.5 and 1.0 s, so 3 runs; the
            // range also accepts 2 to allow for timing.
            m_Manager.ScheduleTask(new RecordingJob("Window"), DateTime.UtcNow, DateTime.UtcNow.AddSeconds(1.2), 0, 0.5);
            Thread.Sleep(3000);
            Assert.InRange(RecordingJob.Runs("Window"), 2, 3);
        }

        [Fact]
        public void RunsOnACronExpressionAndRefusesABadOne()
        {
            // Six fields with "*" in the seconds field fire every second, so two runs show that it
            // repeats.
            m_Manager.ScheduleTask(new RecordingJob("Cron"), "* * * * * ?");
            Assert.True(WaitFor(() => RecordingJob.Runs("Cron") >= 2));

            Assert.ThrowsAny<FormatException>(() => m_Manager.ScheduleTask(new RecordingJob("BadCron"), "not a cron"));
            Assert.Contains("Problem while scheduling task", ReadLog());
            // A rejected cron expression must leave no job behind in the store.
            Assert.DoesNotContain(m_Manager.GetJobNames(), name => name.StartsWith("BadCron"));
        }

        [Fact]
        public void GeneratesKeysFromTheJobName()
        {
            string triggerKey = m_Manager.ScheduleTask(new RecordingJob("Generated"), 1, 0, 0);
            string taskName = m_Manager.GetJobNames().Single(name => name.StartsWith("Generated"));
            // The generated name is the job's name followed by at least 19 digits.
            Assert.Matches("^Generated[0-9]{18}[0-9]+$", taskName);
            // The returned key for a simple trigger is SimpleTriggerName followed by the generated
            // task name.
            Assert.Equal(Scheduler.SimpleTriggerName + taskName, triggerKey);

            string cronKey = m_Manager.ScheduleTask(new RecordingJob("GeneratedCron"), "0 0 0 * * ?");
            Assert.StartsWith(Scheduler.CronTriggerName + "GeneratedCron", cronKey);
        }

        [Fact]
        public void UsesUniqueNamesAndRefusesNullOrTakenOnes()
        {
            string triggerKey = m_Manager.ScheduleTask(new RecordingJob("Unique"), 1, 0, 0, "UniqueTask", "UniqueTrigger", true);
            Assert.Equal("UniqueTrigger", triggerKey);
            Assert.Contains("UniqueTask", m_Manager.GetJobNames());

            // A null task name is expected to throw an exception with this message and also write
            // it to the log.
            Exception nullName = Assert.ThrowsAny<Exception>(() => m_Manager.ScheduleTask(new RecordingJob("Unique"), null, "NullTaskTrigger", true));
            Assert.Equal("TaskName or triggerName cannot be null", nullName.Message);
            Assert.Contains("TaskName or triggerName cannot be null", ReadLog());

            // Reusing the task name "UniqueTask" with a new trigger name fails in the job store
            // and is logged.
            Assert.ThrowsAny<JobPersistenceException>(() => m_Manager.ScheduleTask(new RecordingJob("Unique"), "0 0 0 * * ?", "UniqueTask", "OtherTrigger", true));
            Assert.Contains("because one already exists", ReadLog());
        }

        [Fact]
        public void ListsAndCountsTheScheduledTasksAndTriggers()
        {
            string first = m_Manager.ScheduleTask(new RecordingJob("ListedOne"), 1, 0, 0);
            m_Manager.ScheduleTask(new RecordingJob("ListedTwo"), "0 0 0 * * ?");

            Assert.Contains(m_Manager.GetJobNames(), name => name.StartsWith("ListedOne"));
            Assert.Contains(m_Manager.GetJobNames(), name => name.StartsWith("ListedTwo"));
            // The count is polled because the test expects it to reach the number of listed job
            // names, not to match at once.
            Assert.True(WaitFor(() => m_Manager.GetScheduledTaskCount() == m_Manager.GetJobNames().Count));
            // A separately constructed Scheduler is expected to list the trigger key returned by
            // ScheduleTask.
            Assert.Contains(first, new Scheduler(1).GetTriggerNames());
        }

        [Fact]
        public void DeletesATask()
        {
            m_Manager.ScheduleTask(new RecordingJob("Deleted"), 1, 0, 0);
            string taskName = m_Manager.GetJobNames().Single(name => name.StartsWith("Deleted"));

            Assert.True(m_Manager.DeleteJob(taskName));
            Assert.DoesNotContain(taskName, m_Manager.GetJobNames());
            Assert.True(WaitFor(() => m_Manager.GetScheduledTaskCount() == m_Manager.GetJobNames().Count));
            // A second delete of the same name returns false.
            Assert.False(m_Manager.DeleteJob(taskName));
        }

        [Fact]
        public void UnschedulesByTheReturnedTriggerKey()
        {
            string triggerKey = m_Manager.ScheduleTask(new RecordingJob("Unscheduled"), 0, 0.2);
            Assert.True(WaitFor(() => RecordingJob.Runs("Unscheduled") >= 1));

            Assert.True(m_Manager.UnscheduleTask(triggerKey));
            // Runs are sampled after unscheduling; if the count is unchanged a second later, no
            // firing happened after removal.
            int runs = RecordingJob.Runs("Unscheduled");
            Thread.Sleep(1000);
            Assert.Equal(runs, RecordingJob.Runs("Unscheduled"));
            // Removing the only trigger also removes the job from the list.
            Assert.DoesNotContain(m_Manager.GetJobNames(), name => name.StartsWith("Unscheduled"));
            Assert.False(m_Manager.UnscheduleTask("NeverScheduled"));
        }

        [Fact]
        public void KeepsScheduledTasksInTheDatabaseFile()
        {
            m_Manager.ScheduleTask(new RecordingJob("Stored"), 1, 0, 0, "StoredTask", "StoredTrigger", true);
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Application.StartupPath, "Quartz.s3db")))
            {
                connection.Open();
                // The job row is read from the SQLite file itself, which shows the job is stored
                // on disk and not held only in memory.
                var command = new SQLiteCommand("SELECT COUNT(*) FROM QRTZ_JOB_DETAILS WHERE JOB_NAME = @name", connection);
                command.Parameters.AddWithValue("@name", "StoredTask");
                Assert.Equal(1L, (long)command.ExecuteScalar());
            }
        }

        [Fact]
        public void LogsAJobThatThrows()
        {
            m_Manager.ScheduleTask(new RecordingJob("Throwing", true));
            // The expected text follows Logger's "source: message" layout, with "SchedulerJob" as
            // the source.
            Assert.True(WaitFor(() => ReadLog().Contains("SchedulerJob: Caught unhandled exception in scheduled task: Throwing failed")));
        }
    }
}
