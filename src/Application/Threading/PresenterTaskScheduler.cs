using System;
using System.Threading;
using System.Threading.Tasks;

namespace GaltaVan.Threading
{
    /// <summary>
    /// Orders a presenter's work: session actions run one after another, and BeginTask marks the
    /// presenter busy while a task runs.
    /// </summary>
    public sealed class PresenterTaskScheduler
    {
        private readonly object syncRoot = new object();
        private Task lastSessionAction = Task.CompletedTask;
        private int activeTasks;

        public PresenterTaskScheduler(EventInvoker eventInvoker)
        {
            EventInvoker = eventInvoker;
        }

        public EventInvoker EventInvoker { get; }

        public IDisposable BeginTask()
        {
            Interlocked.Increment(ref activeTasks);
            return new TaskScope(this);
        }

        /// <summary>
        /// Runs the action after every session action queued before it has finished.
        /// </summary>
        public Task QueueSessionActionIfNecessaryAsync(Func<Task> sessionAction)
        {
            lock (syncRoot)
            {
                Task previous = lastSessionAction;
                Task next = RunAfterAsync(previous, sessionAction);
                lastSessionAction = next;
                return next;
            }
        }

        private static async Task RunAfterAsync(Task previous, Func<Task> sessionAction)
        {
            try
            {
                await previous;
            }
            catch (Exception)
            {
                // The earlier action's caller has seen its failure.
            }
            await sessionAction();
        }

        private sealed class TaskScope : IDisposable
        {
            private PresenterTaskScheduler owner;

            internal TaskScope(PresenterTaskScheduler owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                if (owner != null)
                    Interlocked.Decrement(ref owner.activeTasks);
                owner = null;
            }
        }
    }
}
