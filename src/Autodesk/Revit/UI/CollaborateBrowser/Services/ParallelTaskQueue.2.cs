using System.Threading.Tasks;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    /// <summary>
    /// Provide some helper methods for ParallelTaskQueue.
    /// </summary>
    public static class ParallelTaskQueue
    {
        /// <summary>
        /// A Helper method for creating a combine type of the content and task for ParallelTaskQueue queue.
        /// </summary>
        /// <typeparam name="TContext">Context of the current task. e.g. Downloading a file from URL </typeparam>
        /// <typeparam name="TTask">Class of the task in progress for the context.</typeparam>
        /// <param name="maxParallelism">Maximum parallel task allowed</param>
        /// <param name="createTaskCallback">Method to create task based on current context</param>
        public static ParallelTaskQueue<TContext, TTask> Create<TContext, TTask>(int maxParallelism,
            ParallelTaskQueue<TContext, TTask>.CreateTaskCallback createTaskCallback) where TTask : Task
        {
            // Type inference on this static method lets callers omit the type arguments, which a
            // constructor call would require.
            return new ParallelTaskQueue<TContext, TTask>(maxParallelism, createTaskCallback);
        }
    }
}
