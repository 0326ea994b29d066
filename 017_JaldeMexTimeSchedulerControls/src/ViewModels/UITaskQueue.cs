/*
 * Runs queued tasks on the dispatcher of the thread that constructed the queue, asynchronously at
 * Normal priority, rather than through the base queue.
 */
using System.Windows.Threading;
using Torleren.Platform.Tasks;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class UITaskQueue : BaseTaskQueue
    {
        private Dispatcher _dispatcher;

        public UITaskQueue(string name)
            : base(name, "UITQ")
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        public override void Enqueue(ITask task)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(task.Execute));
        }
    }
}
