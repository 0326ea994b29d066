/*
 * Contract for the alarm engine. It adds and deletes alarm runtime records passed by pointer,
 * registers polled inputs, and schedules delayed refreshes, one of which reports back through a
 * callback that receives the runtime pointer. It can also swap a runtime's database and queue
 * tasks with a delay.
 */
using System.Security;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.Alarm.Server
{
    public interface IAlarmEngine
    {        
        /// <summary>
        /// The result is marshalled as a one-byte boolean.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        unsafe bool AddAlarm([In] ALMRUNTIME* pAlarmRT);
        unsafe void DeleteAlarm([In] ALMRUNTIME* pAlarmRT);
        void AddPolledInput(IAlarmInputPolled input);
        void RemovePolledInput(IAlarmInputPolled input);
        void RefreshAlarm(IAlarmEvaluator evaluator, int delay);
        unsafe void RefreshAlarm([In] ALMRUNTIME* pAlarmRT, int delay, RefreshCompleteCallback callback);
        unsafe void RefreshAlarm([In] ALMRUNTIME* pAlarmRT, int delay);
        unsafe void SwapRDB([In] ALMRUNTIME* pAlarmRT, [In] AlarmDatabase* pNewAlarmRDB);
        void EnqueueTask(Torleren.Platform.Tasks.ITask task, int delay);

        public unsafe delegate void RefreshCompleteCallback([In] ALMRUNTIME* p0);
    }
}
