using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    public abstract partial class BatelviBexEvaluator
    {
        /// <summary>
        /// Makes the native wrapper through which the native half calls this evaluator back, once
        /// per subscription.
        /// </summary>
        protected unsafe void Initialise()
        {
            if (!m_bInitialised)
            {
                m_pThisNative = Module1.InitEvaluatorWrapper((AlarmEvaluatorWrapper*)Module1.@new((uint)sizeof(void*)));
                Module1.SetEvaluatorTarget((EvaluatorHandle*)m_pThisNative, this);
                m_bInitialised = true;
            }
        }

        /// <summary>
        /// Sets the alarm's new state word in its runtime block and reports it with
        /// <paramref name="args"/> to the OnStateChanged listeners.
        /// </summary>
        protected unsafe void SetAlarmState(Int16 newState, IAlarmEvaluator.StateChangedArgs args)
        {
            args.State = newState;
            m_pAlarmRT->iState = newState;
            IAlarmEvaluator.StateChangedHandler handler = OnStateChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
