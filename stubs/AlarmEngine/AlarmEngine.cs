// Stand-in for the alarm engine of the native alarm process (001's host, not here), as 001's
// evaluators and inputs call it back: it runs the refreshes they ask for and polls the polled
// inputs, on one task queue, and nothing more.
using System;
using System.Collections.Generic;
using Torleren.PelnoVik.Alarm.Server;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.Alarm.Engine
{
    public class AlarmEngine : IAlarmEngine
    {
        private readonly ITaskQueue m_queue;
        private readonly List<IAlarmInputPolled> m_polled = new List<IAlarmInputPolled>();
        private readonly TimerTask m_poll;

        /// <summary>An engine whose refreshes run on <paramref name="queue"/>; its polled inputs are refreshed every <paramref name="pollTime"/> ms.</summary>
        public AlarmEngine(ITaskQueue queue, int pollTime)
        {
            m_queue = queue;
            m_poll = new TimerTask(pollTime, pollTime, queue, task =>
            {
                foreach (IAlarmInputPolled input in m_polled.ToArray())
                    input.Refresh();
            });
        }

        public unsafe bool AddAlarm(ALMRUNTIME* pAlarmRT)
        {
            throw new NotSupportedException();
        }

        public unsafe void DeleteAlarm(ALMRUNTIME* pAlarmRT)
        {
            throw new NotSupportedException();
        }

        public void AddPolledInput(IAlarmInputPolled input)
        {
            m_polled.Add(input);
        }

        public void RemovePolledInput(IAlarmInputPolled input)
        {
            m_polled.Remove(input);
        }

        public void RefreshAlarm(IAlarmEvaluator evaluator, int delay)
        {
            EnqueueTask(new Task(task => evaluator.Evaluate()), delay);
        }

        public unsafe void RefreshAlarm(ALMRUNTIME* pAlarmRT, int delay, IAlarmEngine.RefreshCompleteCallback callback)
        {
            ALMRUNTIME* alarm = pAlarmRT;
            EnqueueTask(new Task(task => callback(alarm)), delay);
        }

        public unsafe void RefreshAlarm(ALMRUNTIME* pAlarmRT, int delay)
        {
            throw new NotSupportedException();
        }

        public unsafe void SwapRDB(ALMRUNTIME* pAlarmRT, AlarmDatabase* pNewAlarmRDB)
        {
            pAlarmRT->pvRDB = pNewAlarmRDB;
        }

        /// <summary>Runs the task on the engine's queue after <paramref name="delay"/> ms.</summary>
        public void EnqueueTask(ITask task, int delay)
        {
            if (delay > 0)
                DelayedEnqueueManager.Default.EnqueueDelayed(new Task(m_queue, t => m_queue.Enqueue(task)), delay);
            else
                m_queue.Enqueue(task);
        }
    }
}
