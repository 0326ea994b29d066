namespace Torleren.PelnoVik.Kernel
{
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The queue of the runtime's kernel: a serial queue with a thread of its own, whose tasks may block.
    /// </summary>
    public class KernelTaskQueue : TaskQueue
    {
        public KernelTaskQueue(string name) : base(name, true)
        {
        }
    }
}
