/*
 * Raises TimerExpired at a set period by scheduling a TimerTask on a task queue, and tracks in
 * Active whether it is running.
 */
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using Torleren.Platform.Tasks;
using System;

namespace MELSALIO.SCADA.OPC.DaServer
{
	internal class PeriodicTimer : IPeriodicTimer, IDisposable
	{
		private int _period;
		private readonly ITaskQueue _taskQueue;
		private readonly TimerTask _timerTask;


		public PeriodicTimer(int period, ITaskQueue taskQueue)
		{
			_period = period;
			_taskQueue = taskQueue;
			_timerTask = new TimerTask(_taskQueue, (x) => ProcessTimer());
		}

		public PeriodicTimer(ITaskQueue taskQueue)
			: this(-1, taskQueue)
		{
		}

		public bool Active { get; private set; }

		public int Period
		{
			get { return _period; }
			set
			{
				// Changing the period of a running timer restarts it with the new value.
				_period = value;
				if (Active)
				{
					Stop();
					Start();
				}
			}
		}

		public void Start()
		{
			Active = true;
			// Both the first delay and the repeat interval are the current period.
			_timerTask.Change(_period, _period);
		}

		public void Stop()
		{
			Active = false;
			_timerTask.Stop();
		}

		public event Action TimerExpired;

		public void Dispose()
		{
			Stop();
			_timerTask.Dispose();
		}

		private void ProcessTimer()
		{
			if (TimerExpired != null)
				TimerExpired();
		}
	}
}
