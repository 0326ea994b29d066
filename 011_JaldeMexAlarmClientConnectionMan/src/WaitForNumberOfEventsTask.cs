/*
 * A task that finishes once a set number of callbacks has arrived from an event source, or sooner
 * on cancellation. It registers OnEvent with the source when executed and unregisters when
 * completed. Completion goes through Complete only while CompleteManually is true, which keeps it
 * to a single call.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
	internal class WaitForNumberOfEventsTask : BaseManualCompletionTask
	{
		IRegisterTaskCallback<bool> _eventTask;
		bool _registered = false;
		int _numberOfEventsToWait;

		public WaitForNumberOfEventsTask(int numberOfEventsToWait, IRegisterTaskCallback<bool> eventTask, ITaskQueue runingQueue)
			: base(runingQueue)
		{
			CompleteManually = true; // Will be completed by calling OnEvent.
			_numberOfEventsToWait = numberOfEventsToWait;
			_eventTask = eventTask;
		}

		protected override void ExecuteTask()
		{
			// A count of zero or less needs no events, so manual completion is turned off instead
			// of registering.
			if (_numberOfEventsToWait > 0)
			{
				Register();
			}
			else
			{
				CompleteManually = false;
			}
		}

		protected override void OnCompleted()
		{
			base.OnCompleted();
			Unregister();
			// Turned off so that a late OnEvent, such as the one queued by Cancel, does not call
			// Complete a second time.
			CompleteManually = false;
		}

		public override void Cancel()
		{
			if (!IsCanceled)
			{
				base.Cancel();
				// The forced exit is queued on the task's own queue, so it runs in line with the
				// event callbacks and not on the caller's thread.
				new Task(
					TaskQueue,
					t =>
					{
						OnEvent(true);
					}
				).Enqueue();

			}
		}

		protected virtual void OnEvent(bool exitNow)
		{
			// The counter is decremented on every call, including forced ones. With a count of 2,
			// the first event leaves 1 and does nothing, and the second leaves 0 and completes the
			// task.
			if ((--_numberOfEventsToWait < 1) || exitNow)
			{
				if (CompleteManually)
				{
					Complete();
				}
			}
		}

		private void Register()
		{
			if ((_eventTask != null) && (!_registered))
			{
				_eventTask.Register(TaskQueue, OnEvent);
				_registered = true;
			}
		}

		private void Unregister()
		{
			if ((_eventTask != null) && (_registered))
			{
				_eventTask.Unregister(OnEvent);
				_registered = false;
				// The source reference is dropped, so Register cannot attach the handler again
				// after completion.
				_eventTask = null;
			}
		}
	}
}
