namespace JaldeMex.Alarm.Client.Model.Interfaces
{
	using System;
	using System.Collections.Generic;
	using System.Threading;

	using Torleren.Platform.Tasks;

	/// <summary>
	/// A queue which runs tasks sequentially, but waits for all async callbacks to complete before
	/// moving to the next task.
	/// </summary>
	public class SequentialCompletionTaskQueue : ITaskQueue
	{
		/// <summary>
		/// Shared across instances; Interlocked gives each queue a distinct ID.
		/// </summary>
		private static int _staticID = 0;
		private ITaskQueue _taskQueue;

		private IterativeTask<ITask> _tail = null;

		/// <summary>
		/// Initializes a new instance of the <see cref="SequentialCompletionTaskQueue"/> class.
		/// </summary>
		/// <param name="taskQueue">The task queue to use for executing the actions.</param>
		/// <param name="name">The name.</param>
		public SequentialCompletionTaskQueue(ITaskQueue taskQueue, string name)
		{
			_taskQueue = taskQueue;
			this.ID = Interlocked.Increment(ref _staticID);
			this.Name = name;
			this.Type = "STQ";
		}

		/// <summary>
		/// Gets identifier for this task queue
		/// </summary>
		/// <value>The identifier.</value>
		public int ID { get; private set; }

		/// <summary>
		/// Gets the friendly name of this task queue
		/// </summary>
		/// <value>The friendly name.</value>
		public string Name { get; private set; }

		/// <summary>
		/// Gets a short (3 char) string representing the type of task queue.
		/// </summary>
		public string Type { get; private set; }

		/// <summary>
		/// Adds a task to the Task Queue
		/// </summary>
		/// <param name="actionTask">The action task to execute as part of the queue.</param>
		/// <remarks>The task may not run immediately depending on the inner workings of the Task Queue</remarks>
		public void Enqueue(ITask actionTask)
		{
			var iterativeTask = new IterativeTask<ITask>(actionTask, _taskQueue, (t) => this.SequentialTasks(t));
			iterativeTask.Enqueue();
		}

		private IEnumerator<ITask> SequentialTasks(IterativeTask<ITask> sequentialTask)
		{
			var t = sequentialTask.Prop1;

			// A previous item is still running, so this one waits on a manually completed task
			// that fires only when the tail's Completed event is raised.
			if (_tail != null)
			{
				Task waitForQueueTask = new Task(_taskQueue, (_) => { });
				waitForQueueTask.CompleteManually = true;

				_tail.Completed.Register(_taskQueue, (lt) => waitForQueueTask.Complete());

				// The tail moves to this item before yielding, so the next enqueued item chains
				// after this one rather than the earlier one.
				_tail = sequentialTask;
				yield return waitForQueueTask;
			}
			else
			{
				_tail = sequentialTask;
			}

			// Clearing then resetting TaskQueue reassigns the item to the inner queue.
			t.TaskQueue = null;

			t.TaskQueue = this._taskQueue;
			yield return t;
			
			// Clear the tail only if no later item replaced it; otherwise the next item would not
			// wait.
			if (_tail == sequentialTask)
			{
				_tail = null;
			}
		}
	}
}
