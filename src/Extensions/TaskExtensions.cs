/*
 * Extension methods wrap ConfigureAwait(false), so code after an await does not resume on the
 * captured synchronization context.
 */
using System.Runtime.CompilerServices;

namespace Melnotro.Sdk.Ids.Extensions
{
    public static class TaskExtensions
    {
        public static ConfiguredTaskAwaitable NoSwitch(this System.Threading.Tasks.Task task)
        {
            return task.ConfigureAwait(false);
        }

        /// <summary>
        /// The generic overload keeps the task's result type, so awaiting it still yields TResult.
        /// </summary>
        public static ConfiguredTaskAwaitable<TResult> NoSwitch<TResult>(this System.Threading.Tasks.Task<TResult> task)
        {
            return task.ConfigureAwait(false);
        }
    }
}
