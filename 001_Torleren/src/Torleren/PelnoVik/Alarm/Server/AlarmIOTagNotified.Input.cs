using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class AlarmVarNotification
    {
        /// <summary>A device's notification of a variable's change; it names the variable's tag and cluster.</summary>
        public unsafe AlarmVarNotification(ALM_NOTIFY_VAR_MSG_EX* pNotifyMsg)
        {
            m_pNotifyMsg = pNotifyMsg;
            m_cluster = pNotifyMsg->szCluster;
            m_tag = pNotifyMsg->szTag;
        }
    }

    public partial class AlarmInputNotified
    {
        /// <summary>An input on the tag that <paramref name="pLoneTagRef"/> names, fed by the device notifications of <paramref name="queue"/>.</summary>
        public unsafe AlarmInputNotified(LONETAGREF* pLoneTagRef, AlarmVarNotifyQueue queue)
        {
            m_pLoneTagRef = pLoneTagRef;
            m_queue = queue;
            Initialize();
        }

        /// <summary>Takes the tag's name and cluster from its reference, and makes the element once.</summary>
        private unsafe void Initialize()
        {
            m_tag = NativeFunctions.TagRefGetName(&m_pLoneTagRef->TagRef);
            m_cluster = NativeFunctions.TagRefGetCluster(&m_pLoneTagRef->TagRef);
            if (m_pElement == null)
            {
                m_pElement = NativeFunctions.ElementNew();
            }
        }

        /// <summary>
        /// The element, updated from the queue's head notification when it is this input's.
        /// </summary>
        public virtual unsafe ELEMENT* GetElement()
        {
            AlarmVarNotification notification = m_queue.ReadData(this);
            if (notification != null)
            {
                NativeFunctions.ElementFromNotification(m_pElement, notification.pNotifyMsg);
            }
            return m_pElement;
        }
    }
}
