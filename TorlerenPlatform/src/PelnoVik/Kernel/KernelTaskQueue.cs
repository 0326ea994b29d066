namespace Torleren.PelnoVik.Kernel
{
    using System.Runtime.ExceptionServices;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The queue of the runtime's kernel: a serial queue with a thread of its own, whose tasks may block.
    /// </summary>
    public class KernelTaskQueue : TaskQueue
    {
        public KernelTaskQueue(string name) : base(name, true)
        {
        }

        /// <summary>Makes a kernel queue of that name, with its thread started.</summary>
        public static KernelTaskQueue Initialise(string name)
        {
            return new KernelTaskQueue(name);
        }

        /// <summary>Stops the queue's thread.</summary>
        public static void Release(KernelTaskQueue queue)
        {
            queue.Dispose();
        }

        /// <summary>
        /// The kernel's way into the task queues: enqueues the task and blocks the calling thread
        /// until it has completed. A task made without a queue runs on this queue. With
        /// <paramref name="throwOnError"/> an exception the task raised is thrown to the caller;
        /// otherwise it is left on the task.
        /// </summary>
        public void KerBackDoorEnqueueAndWait(ITask task, bool throwOnError)
        {
            if (task.TaskQueue == null)
            {
                task.TaskQueue = this;
            }
            task.EnqueueAndWait();
            if (throwOnError && task.Exception != null)
            {
                ExceptionDispatchInfo.Capture(task.Exception).Throw();
            }
        }
    }
}
