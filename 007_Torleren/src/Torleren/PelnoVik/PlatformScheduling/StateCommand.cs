/*
 * Schedule command holding _resource, _state and _drMode fields. Its Run returns a new Task on
 * _taskQueue whose task method calls Run again on this same command.
 */
using Torleren.Platform.Scheduling.Interfaces;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public class StateCommand : IScheduleCommand
    {
        public virtual ITask Run()
        {
            ITask task = new Task(this._taskQueue, new TaskMethod(t => this.Run()));
            return task;
        }

        // Fields
        private ITaskQueue _taskQueue;
        private string _resource;
        private string _state;
        private int _drMode;
    }
}
