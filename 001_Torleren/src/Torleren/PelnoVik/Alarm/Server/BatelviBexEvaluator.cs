using System;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.Alarm.Server
{
    /// <summary>
    /// This class evaluates Digital, Analog and HiLimit type alarms.
    /// It manages the subscriptions to the tag variables used in the alarm expression.
    /// It performs the evaluation of the alarm and triggers changes in the 
    /// state of the alarm. There is one instance of this class per alarm.
    /// </summary>
    public abstract partial class BatelviBexEvaluator : IAlarmEvaluator, IDisposable
    {
        // Quality category and timestamp quality bits
        private const ulong QUALITY_CAT_MASK = 0xC0;
        /// <summary>
        /// A quality is in the good category only when both category bits 0xC0 are set, so any
        /// other value in those bits means the input is not good.
        /// </summary>
        private const ulong QUALITY_CAT_GOOD = 0xC0;
        private const ulong QUALITY_BAD_ACCESS = 0x40000000;
        private const ulong QUALITY_BAD_SCAN = 0x20000000;
        /// <summary>
        /// The timestamp quality is a 5-bit code in bits 24 to 28, so the ranked codes below are
        /// compared as whole masked values and not as single flags.
        /// </summary>
        private const ulong QUALITY_TS_MASK = 0x1F000000;
        private const ulong QUALITY_GOOD_NO_SCAN = 0x1D000000;
        private const ulong QUALITY_GOOD_SCAN_EXPIRED = 0x1C000000;
        private const ulong QUALITY_GOOD_SCAN_EXPIRED_LO = 0x1E000000;
        private const ulong QUALITY_GOOD_CLAMPED = 0x1B000000;
        private const ulong QUALITY_GOOD_NLC = 0x1F000000;
        /// <summary>
        /// The external form keeps the top byte of the quality and the low byte, which holds the
        /// category bits.
        /// </summary>
        private const ulong QUALITY_EXTERNAL_MASK = 0xFF000000;

        // Element value types
        private const int TYPE_INTEGER = 0;
        private const int TYPE_DIGITAL = 1;
        private const int TYPE_REAL = 2;
        private const int TYPE_STRING = 4;

        // Error codes
        private const short ERR_TAGNOTFOUND = 274;
        private const short ERR_ELEMENT_NOT_GOOD = 450;
        private const short ERR_TYPEMISMATCH = 434;

        /// <summary>
        /// The alarm state changed event
        /// </summary>
        public virtual event IAlarmEvaluator.StateChangedHandler OnStateChanged;

        /// <summary>
        /// AlarmRuntime structure
        /// </summary>
        protected unsafe ALMRUNTIME* m_pAlarmRT;

        /// <summary>
        /// Subscription Poll Time specifed in ms
        /// </summary>
        protected uint m_pollTime;

        /// <summary>
        /// Value Changed Deadband to use for trigerring a variable changed event.
        /// </summary>
        protected double m_deadBand;

        /// <summary>
        /// True if subscribed to called by Subscribed Property
        /// </summary>
        protected bool m_bSubscribed;

        protected IAlarmEngine m_engine;

        private bool m_bInitialised = false;
        private unsafe AlarmEvaluatorWrapper* m_pThisNative = null;

        /// <summary>
        /// The native wrapper is not created here, so a new instance is uninitialised until
        /// Initialise runs from Subscribe.
        /// </summary>
        public unsafe BatelviBexEvaluator(ALMRUNTIME* pAlarmRT, IAlarmEngine engine)
        {
            m_pAlarmRT = pAlarmRT;
            m_engine = engine;
            m_bInitialised = false;
            m_pThisNative = null;
            InitialEvaluationDelay = 0;
        }

        /// <summary>
        /// Releases resources used by the instance
        /// </summary>
        private unsafe void Release()
        {
            // Guarded by m_bInitialised so a second Release, for example Dispose after
            // Unsubscribe, does nothing.
            if (m_bInitialised)
            {
                if (Subscribed)
                {
                    // Unsubscribe if subscribed
                    Unsubscribe();
                }

                // Release all the native resources
                if (m_pThisNative != null)
                {
                    // The wrapper's target is cleared before it is deleted, so a native callback
                    // that arrives during teardown no longer reaches this instance.
                    Module1.SetEvaluatorTarget((EvaluatorHandle*)m_pThisNative, null);
                    Module1.DeleteEvaluatorWrapper(m_pThisNative, 1u);
                    // Cleared so a later Release cannot delete the same wrapper a second time.
                    m_pThisNative = null;
                }

                m_bInitialised = false;
            }
        }

        /// <summary>
        /// Frees resources
        /// </summary>
        /// <param name="bDisposing"></param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if (bDisposing)
            {
                // Free other state (managed objects).
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because Dispose(true) has already released the native
            // wrapper.
            System.GC.SuppressFinalize(this);
        }

        public abstract unsafe void SwapRDB(AlarmDatabase* pNewRDB);

        public abstract void Evaluate();

        public virtual unsafe ALMRUNTIME* AlarmRuntime
        {
            get
            {
                return m_pAlarmRT;
            }
        }

        //----------------------------------------------------------------------
        // Subscribes to tag variables used in alarm and subscribes for changes
        // in value of variables at specified poll and deadband 
        //----------------------------------------------------------------------
        public virtual void Subscribe(uint pollTime, double dDeadband)
        {
            // Initialise the subscription
            this.Initialise();

            // Set the poll time and deadband
            m_pollTime = pollTime;
            // Poll time and deadband must be stored before Subscribed is set, because the first
            // change callback may read them.
            m_deadBand = dDeadband;

            // Set subscribed to true to allow retrieval of values when the 
            // First variable changed event is called
            this.Subscribed = true;
        }

        //----------------------------------------------------------------------
        // Unsubscribes all variables from the alarm and releases the
        // resources used by the alarm evalutator
        //----------------------------------------------------------------------
        public virtual void Unsubscribe()
        {
            // Subscribed must be set to false before unsubscribing the aplha
            // variables to prevent the variable subscription callback from
            // accessing the AlarmTag which is being deleted.
            Subscribed = false;

            // Zeroing the poll time also makes GetInitialEvaluationDelay return 0 until the next
            // Subscribe.
            m_pollTime = 0;
            m_deadBand = 0;

            // Release the unused resources
            Release();
        }

        //----------------------------------------------------------------------
        // Notification from the alpha variable that one of its state properties
        // has changed (value, quality)
        //----------------------------------------------------------------------
        public virtual void OnAlarmInputChanged()
        {
            
            // the alarm evaluator has been subscribed so
            // add a Refresh estimate for the alarm to the LateQueue
            // so that it will be evaluated and value retrieved at that time
            if (Subscribed)
            {
                Enqueue(InitialEvaluationDelay);
            }
        }

        //----------------------------------------------------------------------
        // Compares two quality values and and returns the worst quality as per 
        // the Smart Client
        //----------------------------------------------------------------------
        public static ulong GetWorstQuality(ulong quality1, ulong quality2)
        {
	        // Compare Category order is CAT_GOOD - CAT_LOW - CAT_BAD
            ulong worstQuality;

	        // If same category compare TimestampQuality
            if ((quality1 & QUALITY_CAT_MASK) == (quality2 & QUALITY_CAT_MASK))
            {
		        // For the same category the timestamp quality bits decide the result, so two good
		        // inputs can still differ.
		        worstQuality = GetWorstTimestampQuality(quality1,quality2);
            }
	        // If qualities differ just take the worst one
            else if ((quality1 & QUALITY_CAT_MASK) < (quality2 & QUALITY_CAT_MASK))
            {
                // A lower category value ranks worse, so with good at 0xC0 any non-good category
                // wins over good.
                worstQuality = quality1;
            }
	        else
            {
                worstQuality = quality2;
            }

	        return (worstQuality);
        }

        public virtual bool Subscribed
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return m_bSubscribed ;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            protected set
            {
                m_bSubscribed = value ;
            }
        }

        #region protected functions
        protected int InitialEvaluationDelay { get; set; }

        protected int GetInitialEvaluationDelay()
        {
            // We should allow enough time for all subscriptions
            // initial poll to occur and notifications to be sent.
            // In addition, the normal poll cycle for 
            // all subscribed tag variables should be long enough for new
            // values to be retrieved

            // typically we should try to evaluate between 50% to 100% of the poll time
            
            int factor = 50;
            // Half the poll time, for example 1000 ms gives 500 ms. The product is taken as int
            // before the uint cast, so poll times above about 42.9 million ms overflow.
            return (int)((uint)((int)m_pollTime * factor) / 100);

        }

        /// <summary>
        /// The value, timestamp and quality are written only when 0 is returned, so callers can
        /// fold several inputs into the same alarmTS and quality.
        /// </summary>
        unsafe protected static Int16 GetAlarmTagValueAsDigital(IAlarmInput variableTag, byte* bVal, ulong* alarmTS, ulong* quality)
        {
            ELEMENT* element;
            Int16 retValue = 0;

            if (variableTag == null)
            {
                // A missing input reports tag-not-found, while a missing element reports
                // element-not-good.
                return ERR_TAGNOTFOUND;
            }

            element = variableTag.GetElement();

            if (element == null)
            {
                retValue = ERR_ELEMENT_NOT_GOOD;
                return retValue;
            }

            // only allow good value to be fed into an alarm evaluation
            if ((element->ilQuality0 & QUALITY_CAT_MASK) != QUALITY_CAT_GOOD)
            {
                retValue = ERR_ELEMENT_NOT_GOOD;
                return retValue;
            }
        
            // digital alarm can use an analog (PT) student or digital student type
            switch (element->ivType)
            {
                case TYPE_INTEGER:   // analog student INT type
                case TYPE_DIGITAL:   // digital student INT type
                // The integer, digital and string types are all read as an int, and any nonzero
                // value counts as true.
                case TYPE_STRING:    // Deleted DigitalString
                    {
                        (*bVal) = (byte)(((*(int*)element->pvPrimitive) == 0 ? 0 : 1) ^
                                         variableTag.NotOperator());

                        // alarm time stamp is the worst out of either
                        (*alarmTS) = ((*alarmTS) > element->iTime0) ? (*alarmTS) : element->iTime0;

                        // alarm quality is the worst out of either
                        (*quality) = GetWorstQuality((*quality), element->ilQuality0);
                    }
                    break;

                // A real value is read as a double, so both 0.0 and -0.0 count as false.
                case TYPE_REAL:     // analog variable REAL type
                    {
                        (*bVal) = (byte)(((*(double*) element->pvPrimitive) == 0 ? 0 : 1) ^
                                         variableTag.NotOperator());

                        // alarm time stamp is the worst out of either
                        (*alarmTS) = ((*alarmTS) > element->iTime0) ? (*alarmTS) : element->iTime0;

                        // alarm quality is the worst out of either
                        (*quality) = GetWorstQuality((*quality), element->ilQuality0);
                    }
                    break;

                default:
                    // Any other type leaves the outputs untouched and reports a type mismatch.
                    retValue = ERR_TYPEMISMATCH;
                    break;

            }

            return retValue;
        }


        /// <summary>
        /// Access to the Alarm Quality Time Stamp Component
        /// </summary>
        /// <returns>Worst quality</returns>
        protected static ulong GetWorstTimestampQuality(ulong quality1, ulong quality2)
        {
	        ulong worstQuality;

            // BAD timestamp is the worst timestamp quality in the Smart Client
            // So, check BAD timestamp quality fields of both alarm components at first

	        if ((quality1 & QUALITY_BAD_ACCESS) != 0)
                worstQuality = quality1;
            else if ((quality2 & QUALITY_BAD_ACCESS) != 0)
                worstQuality = quality2;

	        // BAD SCAN is the second worst timestamp quality in the Smart Client
            else if ((quality1 & QUALITY_BAD_SCAN) != 0)
                worstQuality = quality1;
            else if ((quality2 & QUALITY_BAD_SCAN) != 0)
                worstQuality = quality2;

	        // GOOD NO_SCAN is the third worst timestamp quality in the Smart Client
            else if ((quality1 & QUALITY_TS_MASK) == QUALITY_GOOD_NO_SCAN)
                worstQuality = quality1;
            else if ((quality2 & QUALITY_TS_MASK) == QUALITY_GOOD_NO_SCAN)
                worstQuality = quality2;

	        // Check the rest of timestamp qualities in order from worst to best
            // GOOD SCAN EXPIRED and GOOD SCAN EXPIRED LOCAL OVERRIDE are the same,
            // they are fourth worst timestamp qualities in the Smart Client
            else if ((quality1 & QUALITY_TS_MASK) == QUALITY_GOOD_SCAN_EXPIRED ||
                    (quality1 & QUALITY_TS_MASK) == QUALITY_GOOD_SCAN_EXPIRED_LO)
                worstQuality = quality1;

            else if ((quality2 & QUALITY_TS_MASK) == QUALITY_GOOD_SCAN_EXPIRED ||
                    (quality2 & QUALITY_TS_MASK) == QUALITY_GOOD_SCAN_EXPIRED_LO)
                worstQuality = quality2;

            // GOOD CLAMPED is the fifth worst timestamp quality in the Smart Client
            else if ((quality1 & QUALITY_TS_MASK) == QUALITY_GOOD_CLAMPED)
                worstQuality = quality1;
            else if ((quality2 & QUALITY_TS_MASK) == QUALITY_GOOD_CLAMPED)
                worstQuality = quality2;

            // GOOD NLC is the sixth worst timestamp quality in the Smart Client
            else if ((quality1 & QUALITY_TS_MASK) == QUALITY_GOOD_NLC)
                worstQuality = quality1;
            else if ((quality2 & QUALITY_TS_MASK) == QUALITY_GOOD_NLC)
                worstQuality = quality2;

            // GOOD LOCAL OVERRIDE, if exists, is the seventh worst timestamp quality in the Smart Client
            // Check this timestamp quality or NO_ACCESS at first
            else if ((quality1 & QUALITY_TS_MASK) != 0 && (quality1 & QUALITY_TS_MASK) < (quality2 & QUALITY_TS_MASK))
                worstQuality = quality1;
            else
                // All rest qualities (included None) are the smallest time stamp qualities
                worstQuality = quality2;

	        // Ranking from worst: BAD_ACCESS, BAD_SCAN, NO_SCAN, SCAN_EXPIRED and its local form,
	        // CLAMPED, NLC, then the lower nonzero code. On a tie quality2 is returned.
	        return (worstQuality);
        }


        protected static uint GetExternalQuality(ulong quality)
        {
	        uint externalQuality;
            uint timeStampQuality;

	        externalQuality = (uint) (quality & QUALITY_EXTERNAL_MASK);
	        timeStampQuality = (uint) (quality & 0xFF);

	        // For example 0x1C0000C0 becomes 0x1C00 | 0xC0 = 0x1CC0, with the top byte moved into
	        // bits 8 to 15.
	        externalQuality = externalQuality >> 16;
	        externalQuality |= timeStampQuality;
        	
	        return (externalQuality);
        }

        unsafe protected void SetAlarmState(Int16 newState, ulong quality)
        {
            IAlarmEvaluator.StateChangedArgs Args = null;

            // An event is raised only when the state actually changes, so repeated evaluations
            // with the same state report nothing.
            if (newState != m_pAlarmRT->iState)
            {
                Args = new IAlarmEvaluator.StateChangedArgs();
                Args.Quality = GetExternalQuality(quality);

                SetAlarmState(newState, Args);
            }
        }

        protected virtual void Enqueue(ITask task, int delay)
        {
            // call back on engine to enqueue on its behalf
            m_engine.EnqueueTask(task, delay);
        }

        /// <summary>
        /// The engine queues a refresh of this alarm, so evaluation runs later on the engine's
        /// scheduler and not inside the input callback.
        /// </summary>
        protected virtual void Enqueue(int delay)
        {
            // call back on engine to enqueue on its behalf
            m_engine.RefreshAlarm(this, delay);
        }
        #endregion
    }
}
