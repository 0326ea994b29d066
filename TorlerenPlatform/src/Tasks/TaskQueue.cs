/*
 * Runs tasks one at a time, either on a dedicated thread or by borrowing one thread-pool thread at
 * a time. Enqueue adds the task to a locked queue and then wakes the thread or schedules a pool
 * drain. Drain takes the tasks in order and hands each to Run, which marks the queue as current
 * for that thread so EnqueueAndWait can detect a wait on its own queue. TaskManager creates the
 * queues and stops all of them when it is disposed.
 */
namespace Torleren.Platform.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public abstract class BaseTaskQueue : ITaskQueue
    {
        /// <summary>
        /// Shared by every queue, so each gets a distinct ID, the first being 1.
        /// </summary>
        private static int _lastId;

        /// <summary>
        /// One value per thread, so a pool thread reports the queue only while it runs that queue's
        /// task.
        /// </summary>
        [ThreadStatic]
        private static ITaskQueue _current;

        protected BaseTaskQueue(string name, string type)
        {
            ID = Interlocked.Increment(ref _lastId);
            Name = name;
            Type = type;
        }

        /// <summary>
        /// The queue whose task runs on the calling thread, if any.
        /// </summary>
        public static ITaskQueue Current
        {
            get { return _current; }
        }

        public int ID { get; private set; }

        public string Name { get; private set; }

        public string Type { get; private set; }

        public abstract void Enqueue(ITask task);

        /// <summary>
        /// Runs a task as this queue's current task on the calling thread.
        /// </summary>
        protected void Run(ITask task)
        {
            // Restored in finally, so the thread's previous queue comes back even if Execute
            // throws.
            var previous = _current;
            _current = this;
            // A task made without a queue adopts this one, so its later steps and callbacks that
            // use TaskQueue land here.
            if (task.TaskQueue == null)
                task.TaskQueue = this;
            try
            {
                task.Execute();
            }
            finally
            {
                _current = previous;
            }
        }
    }

    /// <summary>
    /// A serial queue. With its own thread, its tasks may block; otherwise they run on the thread pool.
    /// </summary>
    public class TaskQueue : BaseTaskQueue, IDisposable
    {
        private readonly Queue<ITask> _tasks = new Queue<ITask>();
        private readonly bool _ownThread;
        /// <summary>
        /// True while a pool drain is scheduled or running. It keeps a pooled queue to one drain at
        /// a time, which is what makes that queue serial.
        /// </summary>
        private bool _running;
        private bool _disposed;

        public TaskQueue(string name, bool ownThread) : base(name, ownThread ? "Blocking" : "Pooled")
        {
            _ownThread = ownThread;
            if (ownThread)
                new Thread(Drain) { IsBackground = true, Name = name }.Start();
        }

        public override void Enqueue(ITask task)
        {
            lock (_tasks)
            {
                // Tasks enqueued after disposal are dropped without running.
                if (_disposed)
                    return;
                _tasks.Enqueue(task);
                if (_ownThread)
                {
                    Monitor.Pulse(_tasks);
                    return;
                }

                if (_running)
                    return;
                _running = true;
            }

            ThreadPool.QueueUserWorkItem(_ => Drain());
        }

        public void Dispose()
        {
            lock (_tasks)
            {
                _disposed = true;
                // Pending tasks are discarded and never run; the pulse lets the dedicated thread
                // leave its wait and end.
                _tasks.Clear();
                Monitor.Pulse(_tasks);
            }
        }

        private void Drain()
        {
            while (true)
            {
                ITask task;
                lock (_tasks)
                {
                    while (_ownThread && _tasks.Count == 0 && !_disposed)
                        Monitor.Wait(_tasks);
                    if (_tasks.Count == 0)
                    {
                        // Cleared under the same lock Enqueue checks, so a task added just after
                        // this point starts a fresh drain rather than being stranded.
                        _running = false;
                        return;
                    }

                    task = _tasks.Dequeue();
                }

                // Run outside the lock, so a task can enqueue onto its own queue without blocking.
                Run(task);
            }
        }
    }

    /// <summary>
    /// Creates serial queues whose tasks run on the thread pool; disposing it stops its queues.
    /// </summary>
    public class TaskManager : ITaskManager
    {
        private static TaskManager _default;
        private readonly List<TaskQueue> _queues = new List<TaskQueue>();

        public static TaskManager Default
        {
            get { return LazyInitializer.EnsureInitialized(ref _default, () => new TaskManager()); }
        }

        public ITaskQueue CreateQueue(string name)
        {
            // QueuesBlock chooses between a dedicated thread and the pool for every queue this
            // manager creates.
            var queue = new TaskQueue(name, QueuesBlock);
            lock (_queues)
                _queues.Add(queue);
            return queue;
        }

        public void Dispose()
        {
            lock (_queues)
            {
                foreach (var queue in _queues)
                    queue.Dispose();
                _queues.Clear();
            }
        }

        protected virtual bool QueuesBlock
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Creates serial queues that each have a thread of their own, so their tasks may block.
    /// </summary>
    public class BlockingTaskManager : TaskManager
    {
        private static BlockingTaskManager _default;

        /// <summary>
        /// Hides the base Default, so each of the two managers keeps its own separate shared
        /// instance.
        /// </summary>
        public static new BlockingTaskManager Default
        {
            get { return LazyInitializer.EnsureInitialized(ref _default, () => new BlockingTaskManager()); }
        }

        protected override bool QueuesBlock
        {
            get { return true; }
        }
    }
}
