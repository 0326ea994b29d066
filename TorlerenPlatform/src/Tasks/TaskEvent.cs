/*
 * Delivers an event to callbacks that each run on the queue they were registered with. TaskEvent
 * keeps the queue and callback pairs. CompletionEvent adds a fired flag, so a callback registered
 * after its task completed still runs once, with that task.
 */
namespace Torleren.Platform.Tasks
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An event whose callbacks each run as a task on the queue they were registered with.
    /// </summary>
    public class TaskEvent<T> : IRegisterTaskCallback<T>
    {
        /// <summary>
        /// Duplicates are allowed; a callback registered twice runs twice.
        /// </summary>
        private readonly List<KeyValuePair<ITaskQueue, TaskCallbackMethod<T>>> _callbacks = new List<KeyValuePair<ITaskQueue, TaskCallbackMethod<T>>>();

        public bool HasRegisteredCallbacks
        {
            get { lock (_callbacks) return _callbacks.Count > 0; }
        }

        public virtual void Register(ITaskQueue queue, TaskCallbackMethod<T> callback)
        {
            lock (_callbacks)
                _callbacks.Add(new KeyValuePair<ITaskQueue, TaskCallbackMethod<T>>(queue, callback));
        }

        public virtual void Unregister(TaskCallbackMethod<T> callback)
        {
            lock (_callbacks)
            {
                // Matches by delegate equality and removes only the first match.
                int index = _callbacks.FindIndex(c => c.Value == callback);
                if (index >= 0)
                    _callbacks.RemoveAt(index);
            }
        }

        /// <summary>
        /// Runs every registered callback with the given arguments on its own queue.
        /// </summary>
        public void EnqueueCallbackTasks(T args)
        {
            KeyValuePair<ITaskQueue, TaskCallbackMethod<T>>[] callbacks;
            // Callbacks run from a copy taken under the lock, so a callback may register or
            // unregister without disturbing the loop.
            lock (_callbacks)
                callbacks = _callbacks.ToArray();
            foreach (var callback in callbacks)
                EnqueueCallback(callback.Key, callback.Value, args);
        }

        internal static void EnqueueCallback(ITaskQueue queue, TaskCallbackMethod<T> callback, T args)
        {
            // Without a queue the callback runs at once on the calling thread.
            if (queue == null)
                callback(args);
            else
                new Task(queue, t => callback(args)).Enqueue();
        }
    }

    /// <summary>
    /// The completion event of a task: a callback registered after completion still runs.
    /// </summary>
    internal class CompletionEvent : TaskEvent<ITask>
    {
        private readonly ITask _task;
        private bool _fired;

        public CompletionEvent(ITask task)
        {
            _task = task;
        }

        public override void Register(ITaskQueue queue, TaskCallbackMethod<ITask> callback)
        {
            // Fire sets the flag under this same lock before copying the list. A racing Register
            // is therefore either added in time to be in that copy, or it sees the flag and runs
            // the callback itself.
            lock (this)
            {
                if (!_fired)
                {
                    base.Register(queue, callback);
                    return;
                }
            }

            EnqueueCallback(queue, callback, _task);
        }

        public void Fire()
        {
            lock (this)
                _fired = true;
            EnqueueCallbackTasks(_task);
        }
    }
}
