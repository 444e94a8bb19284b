using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Bcg;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    /// <summary>
    /// A queue that process the tasks in parallel. 
    /// </summary>
    /// <example>
    /// Use case: Download multiple files from network. We may want to avoid working on a serial
    /// manner in case one large file can block the whole downloading process. 
    /// Also, starting a thread for each File is too expensive.
    /// </example>
    /// <typeparam name="TContext">Context of the current task. e.g. Downloading a file from URL </typeparam>
    /// 
    /// <typeparam name="TTask">Class of the task in progress for the context.
    /// Not necessarily have return with specific data.</typeparam>
    public sealed class ParallelTaskQueue<TContext, TTask> : IDisposable where TTask : Task
    {
        /// <summary>
        /// Method to create task based on current context
        /// </summary>
        public delegate TTask CreateTaskCallback(TContext context, CancellationToken token);

        /// <summary>
        /// This limit is validated as positive in the constructor.
        /// </summary>
        private readonly int m_maxParallelism;
        private readonly CreateTaskCallback m_createTaskCallback;

        /// <summary>
        /// Contexts wait here, in first-in first-out order, until a running slot is free.
        /// </summary>
        private readonly Queue<TContext> m_notStartedTasks = new Queue<TContext>();
        private readonly CancellationTokenSource m_source = new CancellationTokenSource();
        private readonly List<Tuple<TContext, TTask>> m_runningTasks = new List<Tuple<TContext, TTask>>();
        /// <summary>
        /// Completed tasks stay here until Dequeue hands them out. No locking is used, so all calls
        /// must come from one thread at a time.
        /// </summary>
        private readonly Queue<Tuple<TContext, TTask>> m_finishedTasks = new Queue<Tuple<TContext, TTask>>();

        /// <summary>
        /// Initialize the Queue.
        /// </summary>
        /// <param name="maxParallelism">Maximum parallel task allowed</param>
        /// <param name="createTaskCallback">Method to create task based on current context</param>
        public ParallelTaskQueue(int maxParallelism, CreateTaskCallback createTaskCallback)
        {
            Guard.NonPositiveValue(maxParallelism, nameof(maxParallelism));
            Guard.IsNull(createTaskCallback, nameof(createTaskCallback));
            this.m_maxParallelism = maxParallelism;
            this.m_createTaskCallback = createTaskCallback;
        }

        /// <summary>
        /// Starts waiting contexts in arrival order until the running count reaches the limit.
        /// </summary>
        private void StartNotStartedTasks()
        {
            while (this.m_notStartedTasks.Count > 0 && this.m_runningTasks.Count < this.m_maxParallelism)
            {
                var context = this.m_notStartedTasks.Dequeue();
                // Every task shares one token, so Dispose cancels all of them together.
                var task = this.m_createTaskCallback(context, this.m_source.Token);
                this.m_runningTasks.Add(Tuple.Create(context, task));
            }
        }

        /// <summary>
        /// Moves completed tasks into the finished queue while keeping their order among the
        /// running tasks.
        /// </summary>
        private void RemoveFinishedTasksFromRunning()
        {
            for (int i = 0; i < this.m_runningTasks.Count; i++)
            {
                if (this.m_runningTasks[i].Item2.IsCompleted)
                {
                    this.m_finishedTasks.Enqueue(this.m_runningTasks[i]);
                    this.m_runningTasks.RemoveAt(i);
                    // The index is stepped back because RemoveAt shifts the next item into the
                    // current slot.
                    i--;
                }
            }
        }

        /// <summary>
        /// Enqueue the task context to the queue. 
        /// This context will be converted to a task by CreateTask if the running task count
        /// is less than MaximumParallelism.
        /// Otherwise it will be added to the list for future task creation.
        /// </summary>
        /// <param name="context"> Context for the task start process. </param>
        public void Enqueue(TContext context)
        {
            // if the new context would exceed the parallelism limit
            if (this.m_runningTasks.Count + this.m_notStartedTasks.Count + 1 > this.m_maxParallelism)
            {
                // Remove Finished task from runningTasks.
                this.RemoveFinishedTasksFromRunning();
            }

            // Starting queued tasks if running task count is less than group size
            this.StartNotStartedTasks();

            // This check runs after queued contexts have been started, so a new context never
            // jumps ahead of older waiting ones.
            if (this.m_runningTasks.Count < this.m_maxParallelism)
            {
                var task = this.m_createTaskCallback(context, this.m_source.Token);
                this.m_runningTasks.Add(Tuple.Create(context, task));
            }
            else
            {
                this.m_notStartedTasks.Enqueue(context);
            }
        }

        /// <summary>
        /// Async mode. 
        /// Try to dequeue the finished Task from the queue, will Wait until one task is finished.
        /// </summary>
        /// <returns>Waited until a task which has finished </returns>
        /// <exception cref="InvalidOperationException">Empty Collection</exception>
        public async Task<Tuple<TContext, TTask>> Dequeue()
        {
            // Loops until a finished task is available, refilling freed slots after each
            // completion so the queue keeps making progress.
            while (this.m_finishedTasks.Count == 0)
            {
                // Throw exception if already finished.
                if (this.m_runningTasks.Count == 0)
                {
                    throw new InvalidOperationException("ParallelTaskQueue is empty.");
                }
                // Any completion wakes the loop. ConfigureAwait(false) means the code after the
                // await may continue on a different thread.
                await Task.WhenAny(this.m_runningTasks.Select(x => x.Item2)).ConfigureAwait(false);
                this.RemoveFinishedTasksFromRunning();
                this.StartNotStartedTasks();
            }
            // Tasks are returned in the order they were found finished, which may differ from the
            // order they were enqueued.
            return this.m_finishedTasks.Dequeue();
        }

        /// <summary>
        /// Check if the task queue is empty
        /// </summary>
        public bool IsEmpty => this.m_runningTasks.Count == 0 && this.m_finishedTasks.Count == 0;

        /// <summary>
        /// Cancel all tasks on disposing the queue.
        /// </summary>
        public void Dispose()
        {
            // This only signals the token; it does not wait for running tasks or clear the queues,
            // and the source is not disposed.
            this.m_source.Cancel();
        }

    }
}
