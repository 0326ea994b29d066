using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.Alarm.Server
{
    /// <summary>
    /// The Digital alarm type
    /// </summary>
    public partial class DigitalAlarmEvaluator : BatelviBexEvaluator
    {
        // Alarm classes handled by this evaluator
        private const int CLASS_DIGITAL = 0;
        private const int CLASS_ADVANCED_DIGITAL = 2;
        private const int CLASS_TS_DIGITAL = 8;

        private IAlarmInput m_VarA;
        private IAlarmInput m_VarB;
        unsafe SYNC* m_Delay;

        [HandleProcessCorruptedStateExceptions()]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if (bDisposing)
            {
                try
                {
                    // Free other state (managed objects).
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // We cannot make any calls on managed objects in the finalizer of course, 
                // so we just free unmanaged resources.
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Subscribes to Alpha A and B  and evatuates the alarm for value changes
        /// </summary>
        public override void Subscribe(uint pollTime, double dDeadband)
        {
            // Summed over both inputs, so the initial delay is used only when there is more than
            // one subscription to wait for.
            int subscriptionCount = 0;

            // Subscribe the base variable for source comparison and initialise the alarm state
            base.Subscribe(pollTime, dDeadband);

            // Subscribe constant/variable A
            if (m_VarA != null)
            {
                m_VarA.Subscribe((int)pollTime, dDeadband);
                // The handler is attached after the input subscribes, so an early notification
                // from Subscribe itself is not handled here.
                m_VarA.StateChanged += AlarmInputChangedHandler;
                subscriptionCount += m_VarA.GetSubscriptionCount();
            }

            // Subscribe constant/variable B
            if (m_VarB != null)
            {
                m_VarB.Subscribe((int)pollTime, dDeadband);
                m_VarB.StateChanged += AlarmInputChangedHandler;
                subscriptionCount += m_VarB.GetSubscriptionCount();
            }

            // if there is more than one subscription then allow enough time for all the subscriptions
            // to subscribe and each receive an initial poll
            if (subscriptionCount > 1)
            {
                // set the delay for first evaluation for the alarm
                InitialEvaluationDelay = GetInitialEvaluationDelay();
            }
        }

        /// <summary>
        /// Unsubscribe from All variables
        /// </summary>
        public override void Unsubscribe()
        {
            // Unsubscribe constant/variable A
            if (m_VarA != null)
            {
                // The handler is detached before the input unsubscribes, so no refresh is queued
                // for an alarm that is being released.
                m_VarA.StateChanged -= AlarmInputChangedHandler;
                m_VarA.Unsubscribe();
            }

            // Unsubscribe constant/variable B
            if (m_VarB != null)
            {
                m_VarB.StateChanged -= AlarmInputChangedHandler;
                m_VarB.Unsubscribe();
            }

            // The base class is called last, because it clears Subscribed and deletes the native
            // wrapper after the inputs have let go.
            base.Unsubscribe();
        }

        unsafe public override void SwapRDB(AlarmDatabase* pNewAlarmRDB)
        {
           switch (m_pAlarmRT->iClass)
            {
                case CLASS_DIGITAL:
                {
 	                DIGALMRDB* digRDB = (DIGALMRDB*)pNewAlarmRDB;

                    // re-subscribe variableTagA
                    if (m_VarA != null)
                    {
                        // The existing subscription is moved to the source in the new
                        // configuration and not recreated, and the delay pointer is then pointed
                        // into the new block.
                        m_VarA.SubscribeTransfer(&digRDB->sSourcesY.sSource1);
                    }

                    // re-subscribe variableTagB
                    if (m_VarB != null)
		            {
                        m_VarB.SubscribeTransfer(&digRDB->sSourcesY.sSource2);
                    }

                    m_Delay = &digRDB->sYDelay;
		        }
                break;

            // An advanced digital alarm has only source A, so m_VarB is not transferred for this
            // class.
            case CLASS_ADVANCED_DIGITAL:
		        {
 	                ADVALMRDB* advRDB = (ADVALMRDB*)pNewAlarmRDB;

                    // re-subscribe variableTagA
                    if(m_VarA != null)
                    {
			            m_VarA.SubscribeTransfer(&advRDB->sSourcesADV.sSource1);
                    }

                    m_Delay= &advRDB->sADVDelay;
		        }
                break;

            case CLASS_TS_DIGITAL:
		        {
 	                TSDIGALMRDB* tsDigRDB = (TSDIGALMRDB*)pNewAlarmRDB;

                    // re-subscribe variableTagA
                    if (m_VarA != null)
                    {
			            m_VarA.SubscribeTransfer(&tsDigRDB->sSourcesY.sSource1);
                    }

                    // re-subscribe variableTagB
                    if (m_VarB != null)
		            {
			            m_VarB.SubscribeTransfer(&tsDigRDB->sSourcesY.sSource2);
                    }

                    m_Delay = &tsDigRDB->sYDelay;
                }
                break;
        }
}

        private void AlarmInputChangedHandler(IAlarmInput var)
        {
            // the alarm evaluator has been subscribed so
            // add this as a task so that it will be evaluated by the task scheduler
            OnAlarmInputChanged();
        }

        /// <summary>
        /// Returns null for a class this evaluator does not handle, so callers must check for null
        /// before they use the result.
        /// </summary>
        unsafe private SYNC* GetRDBDelay()
        {
            SYNC* pDelay = null;

            switch (m_pAlarmRT->iClass)
            {
                case CLASS_DIGITAL:
                    {
                        DIGALMRDB* digRDB = (DIGALMRDB*)m_pAlarmRT->pvRDB;
                        pDelay = &digRDB->sYDelay;
                    }
                    break;
                
                case CLASS_ADVANCED_DIGITAL:
                    {
                        ADVALMRDB* advRDB = ((ADVALMRDB*) m_pAlarmRT->pvRDB);
                        pDelay = &advRDB->sADVDelay;
                    }
                    break;
                                
                case CLASS_TS_DIGITAL:
                    {
                        TSDIGALMRDB* tsDigRDB = ((TSDIGALMRDB*) m_pAlarmRT->pvRDB);
                        pDelay = &tsDigRDB->sYDelay;
                    }
                    break;
           }

            return pDelay;
        }
    }
}
