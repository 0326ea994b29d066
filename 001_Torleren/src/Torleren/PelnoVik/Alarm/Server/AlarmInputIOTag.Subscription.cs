using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmInputIOTag
    {
        /// <summary>
        /// An input on the tag that <paramref name="pLoneTagRef"/> names, read at array offset 0:
        /// the tag reference and the element its value is read into are the native half's.
        /// </summary>
        public unsafe AlarmInputIOTag(LONETAGREF* pLoneTagRef)
        {
            m_pTagRef = NativeFunctions.TagRefNew(&pLoneTagRef->TagRef);
            m_bNot = pLoneTagRef->bNot;
            m_arrayOffset = 0;
            m_pElement = NativeFunctions.ElementNew();
        }

        /// <summary>
        /// Subscribes the tag at the poll time and dead band; its changes reach this input through
        /// NotifySubscription under the subscription handle.
        /// </summary>
        public virtual unsafe void Subscribe(int pollTime, double deadBand)
        {
            m_pollTime = pollTime;
            m_deadBand = deadBand;
            if (m_pTagRef->hSubsTag == -1 && NativeFunctions.TagRefSubscribe(m_pTagRef, pollTime, deadBand) == 0)
            {
                m_subsToInputMap[m_pTagRef->hSubsTag] = this;
            }
        }

        public virtual unsafe void Unsubscribe()
        {
            if (m_pTagRef->hSubsTag != -1)
            {
                m_subsToInputMap.Remove(m_pTagRef->hSubsTag);
                NativeFunctions.TagRefUnsubscribe(m_pTagRef);
            }
        }

        /// <summary>
        /// Moves the subscription to the tag reference in a new configuration block, at the same
        /// poll time and dead band.
        /// </summary>
        public virtual unsafe void SubscribeTransfer(void* pInput)
        {
            LONETAGREF* pLoneTagRef = (LONETAGREF*)pInput;
            Unsubscribe();
            NativeFunctions.delete(m_pTagRef);
            m_pTagRef = NativeFunctions.TagRefNew(&pLoneTagRef->TagRef);
            m_bNot = pLoneTagRef->bNot;
            Subscribe(m_pollTime, m_deadBand);
        }
    }
}
