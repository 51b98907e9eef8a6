// net48's Task has no IsCompletedSuccessfully: the same reading over its Status.
using System.Threading.Tasks;

namespace Polyfills;

internal static class TaskCompletion
{
    extension(Task task)
    {
        /// <summary>Whether the task ran to completion (not faulted, not cancelled).</summary>
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
