using System.Threading.Tasks;

namespace SoldeNia.Core.Services
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on without waiting; a failure is observed so it is not raised later.
        /// </summary>
        public static void FireAndForget(this Task task) =>
            task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }
}
