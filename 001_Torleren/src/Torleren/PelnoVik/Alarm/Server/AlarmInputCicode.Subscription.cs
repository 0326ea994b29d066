using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmInputCicode
    {
        private unsafe void Initialize(CICODE* pCicode, sbyte outputType, IAlarmEngine engine, bool polled)
        {
            m_pCicode = pCicode;
            m_outputType = outputType;
            m_engine = engine;
            m_polled = polled;
            m_pElement = NativeFunctions.ElementNew();
        }

        /// <summary>
        /// A polled expression is refreshed by the engine on its poll; any other is subscribed in
        /// the native half, which calls Refresh through the wrapper's handle when its tags change.
        /// </summary>
        public virtual unsafe void Subscribe(int pollTime, double deadBand)
        {
            if (m_bSubscribed)
                return;
            m_bSubscribed = true;
            if (m_polled)
            {
                m_engine.AddPolledInput(this);
            }
            else
            {
                m_pThisNative = NativeFunctions.ReturnWrapperAfterAllocHandle((AlarmInputCicodeSubscribedWrapper*)NativeFunctions.@new((uint)sizeof(void*)));
                NativeFunctions.SetGcHandleTarget((NativeHandleSlot*)m_pThisNative, this);
                NativeFunctions.CicodeSubscribe(m_pCicode, pollTime, deadBand, m_pThisNative);
            }
            m_bStartupEvaluationDone = false;
        }

        public virtual unsafe void Unsubscribe()
        {
            if (!m_bSubscribed)
                return;
            m_bSubscribed = false;
            if (m_polled)
            {
                m_engine.RemovePolledInput(this);
            }
            else
            {
                NativeFunctions.CicodeUnsubscribe(m_pCicode, m_pThisNative);
                Cleanup();
            }
        }

        public virtual unsafe void SubscribeTransfer(void* pInput)
        {
            bool subscribed = m_bSubscribed;
            Unsubscribe();
            m_pCicode = (CICODE*)pInput;
            if (subscribed)
                Subscribe(0, 0.0);
        }

        public virtual int GetSubscriptionCount()
        {
            return m_bSubscribed ? 1 : 0;
        }

        /// <summary>
        /// Evaluates the expression into the element; listeners are told when it evaluated, and
        /// always on the first evaluation after subscribing.
        /// </summary>
        public virtual unsafe void Refresh()
        {
            if (NativeFunctions.CicodeGetValueAsElement(m_pCicode, m_pElement, m_outputType) == 0 || !m_bStartupEvaluationDone)
            {
                m_bStartupEvaluationDone = true;
                RaiseStateChanged(this);
            }
        }
    }
}
