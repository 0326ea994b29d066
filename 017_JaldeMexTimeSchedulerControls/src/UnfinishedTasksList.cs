/*
 * Tracks outstanding CTAPI tasks, each paired with its completion callback, so all of them can be
 * cancelled and unhooked in one call.
 */
using System.Collections.Generic;
using JaldeMex.CTAPIWrapper;
using Torleren.Platform.Tasks;

namespace JaldeMex.TimeSchedulerControls
{
    class UnfinishedTasksList
    {
        private Dictionary<CTAPITask, TaskCallbackMethod<ITask>> _unfinishedTasks = new Dictionary<CTAPITask, TaskCallbackMethod<ITask>>();
        public void CancelAll()
        {
            foreach (KeyValuePair<CTAPITask, TaskCallbackMethod<ITask>> pair in _unfinishedTasks)
            {
                CTAPITask ctapiTask = pair.Key;
                ctapiTask.Cancel();
                ctapiTask.Completed.Unregister(pair.Value);
            }

            // Cleared after the loop because a dictionary cannot be changed while it is being
            // enumerated.
            _unfinishedTasks.Clear();
        }

        public void AddTask(CTAPITask task, TaskCallbackMethod<ITask> completed)
        {
            // Adding a task that is already tracked makes Dictionary.Add throw.
            _unfinishedTasks.Add(task, completed);
        }

        public void RemoveTask(CTAPITask task)
        {
            _unfinishedTasks.Remove(task);
        }
    }
}
