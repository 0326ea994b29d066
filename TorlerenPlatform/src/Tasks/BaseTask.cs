namespace Torleren.Platform.Tasks
{
    using System;
    using System.Threading;

    /// <summary>
    /// A unit of work that runs on its queue and then completes, running its completion callbacks.
    /// </summary>
    public abstract class BaseTask : ITask
    {
        private readonly CompletionEvent _completed;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private int _enqueued;
        private ITaskQueue _taskQueue;
        private int _isCompleted;

        protected BaseTask(ITaskQueue queue)
        {
            TaskQueue = queue;
            _completed = new CompletionEvent(this);
        }

        /// <summary>
        /// A task given a queue is not yet enqueued there (a sequential queue hands its tasks on to the queue below it this way).
        /// </summary>
        public ITaskQueue TaskQueue
        {
            get { return _taskQueue; }
            set
            {
                _taskQueue = value;
                Interlocked.Exchange(ref _enqueued, 0);
            }
        }

        public bool CompleteManually { get; set; }

        public bool IsExecuted { get; private set; }

        public bool IsCompleted
        {
            get { return _isCompleted != 0; }
        }

        public bool IsCanceled { get; private set; }

        public Exception Exception { get; set; }

        public IRegisterTaskCallback<ITask> Completed
        {
            get { return _completed; }
        }

        internal bool IsEnqueued
        {
            get { return _enqueued != 0; }
        }

        /// <summary>
        /// Wraps a completion callback so that it is skipped for a canceled task.
        /// </summary>
        public static TaskCallbackMethod<ITask> SuppressOnCancel(TaskCallbackMethod<ITask> callback)
        {
            return task =>
            {
                if (!task.IsCanceled)
                    callback(task);
            };
        }

        public virtual void Enqueue()
        {
            Interlocked.Exchange(ref _enqueued, 1);
            TaskQueue.Enqueue(this);
        }

        /// <summary>
        /// Enqueues the task and blocks until it has completed. Called from the task's own queue,
        /// the task runs at once, since the queue could not reach it while the caller waits.
        /// </summary>
        public virtual void EnqueueAndWait()
        {
            if (BaseTaskQueue.Current != null && BaseTaskQueue.Current == TaskQueue)
            {
                Interlocked.Exchange(ref _enqueued, 1);
                Execute();
            }
            else
            {
                Enqueue();
            }

            _done.WaitOne();
        }

        public void Execute()
        {
            if (!IsCanceled)
            {
                try
                {
                    ExecuteTask();
                }
                catch (Exception e)
                {
                    Exception = e;
                }
            }

            IsExecuted = true;
            if (!CompleteManually || IsCanceled || Exception != null)
                Complete();
        }

        public void Complete()
        {
            if (Interlocked.Exchange(ref _isCompleted, 1) != 0)
                return;
            OnCompleted();
        }

        public virtual void Cancel()
        {
            IsCanceled = true;
        }

        protected abstract void ExecuteTask();

        /// <summary>
        /// Runs the completion callbacks and releases the waiters.
        /// </summary>
        protected virtual void OnCompleted()
        {
            _completed.Fire();
            _done.Set();
        }
    }

    /// <summary>
    /// A task that some event completes, through <see cref="BaseTask.Complete"/>.
    /// </summary>
    public abstract class BaseManualCompletionTask : BaseTask
    {
        protected BaseManualCompletionTask(ITaskQueue queue) : base(queue)
        {
        }
    }

    public class Task : BaseManualCompletionTask
    {
        private readonly TaskMethod _method;

        public Task(ITaskQueue queue, TaskMethod method) : base(queue)
        {
            _method = method;
        }

        /// <summary>
        /// A task for a queue that runs it itself, through <see cref="ITaskQueue.Enqueue"/>.
        /// </summary>
        public Task(TaskMethod method) : this(null, method)
        {
        }

        protected override void ExecuteTask()
        {
            _method(this);
        }
    }

    public class Task<T> : BaseManualCompletionTask, ITask<T>
    {
        private readonly TaskMethod<T> _method;

        public Task(ITaskQueue queue, TaskMethod<T> method) : this(default(T), queue, method)
        {
        }

        public Task(T p1, ITaskQueue queue, TaskMethod<T> method) : base(queue)
        {
            Prop1 = p1;
            _method = method;
        }

        public T Prop1 { get; set; }

        protected override void ExecuteTask()
        {
            _method(this);
        }
    }

    public class Task<T1, T2> : BaseTask, ITask<T1, T2>
    {
        private readonly TaskMethod<T1, T2> _method;

        public Task(ITaskQueue queue, TaskMethod<T1, T2> method) : this(default(T1), default(T2), queue, method)
        {
        }

        public Task(T1 p1, ITaskQueue queue, TaskMethod<T1, T2> method) : this(p1, default(T2), queue, method)
        {
        }

        public Task(T1 p1, T2 p2, ITaskQueue queue, TaskMethod<T1, T2> method) : base(queue)
        {
            Prop1 = p1;
            Prop2 = p2;
            _method = method;
        }

        public T1 Prop1 { get; set; }

        public T2 Prop2 { get; set; }

        protected override void ExecuteTask()
        {
            _method(this);
        }
    }
}
