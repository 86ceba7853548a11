using System;
using System.Threading;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;

namespace GaltaVan.Threading
{
    /// <summary>
    /// A cancellable operation; Task is set for operations that run on after the call returns.
    /// </summary>
    public class OpInfo
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public OpInfoToken Token
        {
            get { return new OpInfoToken(cancellation.Token); }
        }

        public Task Task { get; internal set; }
    }

    public struct OpInfoToken
    {
        internal OpInfoToken(CancellationToken token)
        {
            CancellationToken = token;
        }

        public CancellationToken CancellationToken { get; }
    }

    public static class TaskExtensions
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.Threading.TaskExtensions");

        /// <summary>
        /// Lets a task run on without awaiting it; a failure is logged instead of being lost.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => dbgLogger.Error("Forgotten task failed.", t.Exception),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    /// <summary>
    /// Runs actions on the synchronization context it was created on (the thread pool when there
    /// is none), in order, and lets callers wait until all posted actions have run.
    /// </summary>
    public sealed class EventInvoker
    {
        private readonly TaskScheduler scheduler = SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
        private readonly object syncRoot = new object();
        private Task lastAction = Task.CompletedTask;

        public void Post(Action action)
        {
            lock (syncRoot)
            {
                lastAction = lastAction.ContinueWith(t =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.UnexpectedException(ex);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
            }
        }

        public Task AwaitPendingActionsAsync()
        {
            lock (syncRoot)
            {
                return lastAction;
            }
        }
    }
}
