/*
 * Runs a batch of subtasks side by side and completes once every one of them has completed.
 * ExecuteTask drains the iterator, counting and enqueuing each subtask. It registers
 * OnSubTaskCompleted on the parent's own queue, so the pending count is changed only by tasks on
 * that serial queue. The last completion enqueues a task that calls Complete, and a Cancel after
 * execution completes the task at once without waiting for the subtasks.
 */
namespace Torleren.Platform.Tasks
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Forks every task its iterator yields (enqueuing those not yet enqueued) and completes once
    /// all of them have completed, or at once when it is canceled.
    /// </summary>
    public class ForkJoinTask : BaseTask
    {
        private readonly TaskEvent<ITask> _subTaskCompleted = new TaskEvent<ITask>();
        private Func<IEnumerator<ITask>> _start;
        /// <summary>
        /// Subtasks yielded and not yet completed; three yielded tasks raise it to 3, and the third
        /// completion brings it back to 0.
        /// </summary>
        private int _pending;
        /// <summary>
        /// Set only once the iterator is exhausted, so the count reaching zero while tasks are
        /// still being yielded does not complete the task.
        /// </summary>
        private bool _forked;

        public ForkJoinTask(ITaskQueue queue, Func<ForkJoinTask, IEnumerator<ITask>> method) : base(queue)
        {
            _start = () => method(this);
        }

        protected ForkJoinTask(ITaskQueue queue) : base(queue)
        {
        }

        /// <summary>
        /// Raised with each subtask as it completes, before the fork-join task may complete.
        /// </summary>
        public IRegisterTaskCallback<ITask> SubTaskCompleted
        {
            get { return _subTaskCompleted; }
        }

        protected void SetIterator(Func<IEnumerator<ITask>> start)
        {
            _start = start;
        }

        public override void Cancel()
        {
            base.Cancel();
            // Before execution the flag alone is enough, since Execute skips the iterator and
            // completes a canceled task.
            if (IsExecuted)
                Complete();
        }

        protected override void ExecuteTask()
        {
            // Keeps Execute from completing the task when this method returns, so completion waits
            // for the subtasks.
            CompleteManually = true;
            var subTasks = _start();
            while (subTasks.MoveNext())
            {
                ITask subTask = subTasks.Current;
                if (subTask == null)
                    continue;
                _pending++;
                subTask.Completed.Register(TaskQueue, OnSubTaskCompleted);
                var baseTask = subTask as BaseTask;
                if (baseTask == null || !baseTask.IsEnqueued)
                    subTask.Enqueue();
            }

            _forked = true;
            // With no subtasks there is nothing to wait for, so Execute completes the task
            // straight away.
            if (_pending == 0)
                CompleteManually = false;
        }

        private void OnSubTaskCompleted(ITask subTask)
        {
            _subTaskCompleted.EnqueueCallbackTasks(subTask);
            // Completion is enqueued rather than called here, so subtask callbacks already queued
            // on this serial queue run first.
            if (--_pending == 0 && _forked)
                new Task(TaskQueue, t => Complete()).Enqueue();
        }
    }

    public class ForkJoinTask<T> : ForkJoinTask, ITask<T>
    {
        public ForkJoinTask(ITaskQueue queue, Func<ForkJoinTask<T>, IEnumerator<ITask>> method) : this(default(T), queue, method)
        {
        }

        public ForkJoinTask(T p1, ITaskQueue queue, Func<ForkJoinTask<T>, IEnumerator<ITask>> method) : base(queue)
        {
            Prop1 = p1;
            SetIterator(() => method(this));
        }

        public T Prop1 { get; set; }
    }
}
