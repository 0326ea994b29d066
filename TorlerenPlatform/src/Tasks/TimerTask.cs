namespace Torleren.Platform.Tasks
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs its method as a task on its queue after the due time, and then each period, once
    /// started.
    /// </summary>
    public class TimerTask : IDisposable
    {
        private readonly ITaskQueue _queue;
        private readonly TaskMethod _method;
        private readonly Timer _timer;
        private int _period;

        public TimerTask(ITaskQueue queue, TaskMethod method) : this(Timeout.Infinite, Timeout.Infinite, queue, method)
        {
        }

        public TimerTask(int dueTime, int period, ITaskQueue queue, TaskMethod method)
        {
            _queue = queue;
            _method = method;
            _period = period;
            _timer = new Timer(_ => new Task(_queue, _method).Enqueue(), null, dueTime, period);
        }

        /// <summary>
        /// Runs the method on the queue now, besides the timer's own runs.
        /// </summary>
        public void Enqueue()
        {
            new Task(_queue, _method).Enqueue();
        }

        /// <summary>
        /// First run after the due time, then each period; a timer made without a period polls each due time.
        /// </summary>
        public void Start(int dueTime)
        {
            _timer.Change(dueTime, _period == Timeout.Infinite ? dueTime : _period);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Change(int dueTime, int period)
        {
            _period = period;
            _timer.Change(dueTime, period);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>
    /// Enqueues tasks after a delay.
    /// </summary>
    public class DelayedEnqueueManager
    {
        private static DelayedEnqueueManager _default;

        public static DelayedEnqueueManager Default
        {
            get { return LazyInitializer.EnsureInitialized(ref _default, () => new DelayedEnqueueManager()); }
        }

        public void EnqueueDelayed(ITask task, int milliseconds)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                timer.Dispose();
                task.Enqueue();
            });
            timer.Change(milliseconds, Timeout.Infinite);
        }
    }
}
