namespace JaldeMex.CTAPIWrapper
{
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Each task is counted as unfinished from Enqueue until OnCompleted, and the worker's Dispose
    /// waits until that count reaches zero.
    /// </summary>
    public class CTAPITask : Task
    {
        /// <summary>
        /// Backgrond task to handle the communication
        /// </summary>
        CTAPIBackgroundWorker _backgroundWorker;

        /// <summary>
        /// CTAPITask Constructor
        /// </summary>
        /// <param name="backgroundWorker">CTAPITask backgrond task to handle the communication</param>
        /// <param name="queue">Call queue used for this thread</param>
        /// <param name="method">Function to be called by this thread</param>
        public CTAPITask(CTAPIBackgroundWorker backgroundWorker, ITaskQueue queue, TaskMethod method) : base(queue, method)
        {
            // Zero means the API call reported no error. It is only overwritten after a failed
            // call.
            Error = 0;
            // The worker owns the unfinished list and the native handle that the task method uses.
            _backgroundWorker = backgroundWorker;
        }

        /// <summary>
        /// The result of execute the function
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// Returns the error of this task, if the API returns an error
        /// </summary>
        public int Error { get; set; }

        /// <summary>
        /// Add new task to queue
        /// </summary>
        public override void Enqueue()
        {
            // Add this task to unfinished task list as queued task
            _backgroundWorker.AddNewTask(this);

            // Continue to add this task to queue
            base.Enqueue();
        }

        /// <summary>
        /// Called when completed
        /// </summary>
        protected override void OnCompleted()
        {
            // Remove from unfinished task list
            _backgroundWorker.RemoveCompletedTask(this);

            // Continue to process the task completion
            base.OnCompleted();
        }
    }
}
