/*
 * Schedule command whose Run returns a new Task bound to _taskQueue, with a task method that calls
 * Run again on this same command.
 */
using Torleren.Platform.Scheduling.Interfaces;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public class CancelCommand : IScheduleCommand
    {
        public virtual ITask Run()
        {
            ITask task = new Task(this._taskQueue, new TaskMethod(t => this.Run()));
            return task;
        }

        // Fields
        private ITaskQueue _taskQueue;
    }
}
