/*
 * Defines the operations every job handed to the scheduler must provide.
 */
namespace Torritix.Services.PHome.Scheduler
{
    public interface ISchedulerJob
    {
        string GetName();
        string GetDescription();
        void Execute();
        bool IsAborted();
    }
}
