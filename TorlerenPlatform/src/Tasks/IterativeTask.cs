namespace Torleren.Platform.Tasks
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Runs an iterator on its queue: each task the iterator yields is enqueued (unless it already
    /// was), and the iterator resumes on this task's queue once that task has completed. The
    /// iterative task completes when the iterator ends or throws, or with the exception of a
    /// yielded task that failed.
    /// </summary>
    public class IterativeTask : BaseTask
    {
        private Func<IEnumerator<ITask>> _start;
        private IEnumerator<ITask> _steps;

        public IterativeTask(ITaskQueue queue, Func<IterativeTask, IEnumerator<ITask>> method) : base(queue)
        {
            _start = () => method(this);
        }

        /// <summary>
        /// A task for a queue that runs it itself, through <see cref="ITaskQueue.Enqueue"/>; its steps go on that queue.
        /// </summary>
        public IterativeTask(Func<IterativeTask, IEnumerator<ITask>> method) : this(null, method)
        {
        }

        protected IterativeTask(ITaskQueue queue) : base(queue)
        {
        }

        protected void SetIterator(Func<IEnumerator<ITask>> start)
        {
            _start = start;
        }

        protected override void ExecuteTask()
        {
            CompleteManually = true;
            _steps = _start();
            Step(null);
        }

        private void Step(ITask finished)
        {
            if (finished != null)
                Exception = finished.Exception;
            while (true)
            {
                bool more;
                try
                {
                    more = Exception == null && !IsCanceled && _steps.MoveNext();
                }
                catch (Exception e)
                {
                    Exception = e;
                    more = false;
                }

                if (!more)
                {
                    Complete();
                    return;
                }

                ITask next = _steps.Current;
                if (next == null)
                    continue;

                next.Completed.Register(TaskQueue, Step);
                var baseTask = next as BaseTask;
                if (baseTask == null || !baseTask.IsEnqueued)
                    next.Enqueue();
                return;
            }
        }
    }

    public class IterativeTask<T> : IterativeTask, ITask<T>
    {
        public IterativeTask(ITaskQueue queue, Func<IterativeTask<T>, IEnumerator<ITask>> method) : this(default(T), queue, method)
        {
        }

        public IterativeTask(T p1, ITaskQueue queue, Func<IterativeTask<T>, IEnumerator<ITask>> method) : base(queue)
        {
            Prop1 = p1;
            SetIterator(() => method(this));
        }

        public T Prop1 { get; set; }
    }

    public class IterativeTask<T1, T2> : IterativeTask, ITask<T1, T2>
    {
        public IterativeTask(ITaskQueue queue, Func<IterativeTask<T1, T2>, IEnumerator<ITask>> method) : this(default(T1), default(T2), queue, method)
        {
        }

        public IterativeTask(T1 p1, T2 p2, ITaskQueue queue, Func<IterativeTask<T1, T2>, IEnumerator<ITask>> method) : base(queue)
        {
            Prop1 = p1;
            Prop2 = p2;
            SetIterator(() => method(this));
        }

        public T1 Prop1 { get; set; }

        public T2 Prop2 { get; set; }
    }
}
