using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.Alarm.Server
{
    /// <summary>
    /// The Analog alarm type
    /// </summary>
    public partial class AnalogAlarmEvaluator : BatelviBexEvaluator
    {
        #region member variables
        // Alarm classes handled by this evaluator
        private const int CLASS_ANALOG = 1;
        private const int CLASS_TS_ANALOG = 9;

        private IAlarmInput m_Var;
        private IAlarmInput m_SetPoint;

        unsafe SYNC* pCurrentDelay;

        // More alarm info from the AlarmRDB

        // High Limit threshold
        float High;
        // High High Limit threshold
        float HighHigh;
        // Low Limit threshold
        float Low;
        // Low Limit Low threshold
        float LowLow;
        // Analog Deviation threshold
        float Deviation;
        // Analog Dead band
        float DeadBand;
        // Rate of Change threshold
        float Rate;

        // Delay pointer for High limit checking
        unsafe SYNC *pHighDelay;
        // Delay pointer for HighHigh limit checking
        unsafe SYNC *pHighHighDelay;
        // Delay pointer for Low limit checking
        unsafe SYNC *pLowDelay;
        // Delay pointer for LowLow limit checking
        unsafe SYNC *pLowLowDelay;
        // Delay pointer for Deviation limit checking
        unsafe SYNC *pDeviationDelay;
        #endregion

        [HandleProcessCorruptedStateExceptions()]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if (bDisposing)
            {
                try
                {
                    // Free other state (managed objects).
                    if (m_Var != null)
                    {
                        m_Var.StateChanged -= AlarmInputChangedHandler;
                        m_Var.Unsubscribe();
                    }
                    if (m_SetPoint != null)
                    {
                        m_SetPoint.StateChanged -= AlarmInputChangedHandler;
                        m_SetPoint.Unsubscribe();
                    }
                    IDisposable idisposable = m_Var as IDisposable;
                    if (idisposable != null)
                    {
                        // Inputs are disposed and their fields cleared before base.Dispose runs,
                        // and base.Dispose unsubscribes only the inputs that are still set.
                        idisposable.Dispose();;
                    }
                    m_Var = null;

                    idisposable = m_SetPoint as IDisposable;
                    if (idisposable != null)
                    {
                        idisposable.Dispose(); ;
                    }
                    m_SetPoint = null;

                    // tidy pointers
                    unsafe
                    {
                        // pCurrentDelay is owned by this instance and is freed here. The other
                        // delay pointers point into the configuration block and are not freed.
                        Module1.delete((void*)pCurrentDelay);
                        pCurrentDelay = null;
                    }
                }
                finally
                {
                    // Running in finally means the native wrapper is released even if disposing an
                    // input throws.
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }


        /// <summary>
        /// Subscribes to Alpha Var and SetPoint for value changes
        /// </summary>
        public override void Subscribe(uint pollTime, double dDeadband)
        {
            int subscriptionCount = 0;

            // Subscribe the base variable for source comparison and initialise the alarm state
            base.Subscribe(pollTime, dDeadband);

            // Subscribe constant/variable V
            if (m_Var != null)
            {
                m_Var.Subscribe((int)pollTime, dDeadband);
                m_Var.StateChanged += AlarmInputChangedHandler;
                // Summed over the value and the setpoint, so the initial delay is used only when
                // there is more than one subscription to wait for.
                subscriptionCount += m_Var.GetSubscriptionCount();
            }

            // Subscribe constant/variable SetPoint
            if (m_SetPoint != null)
            {
                m_SetPoint.Subscribe((int)pollTime, dDeadband);
                m_SetPoint.StateChanged += AlarmInputChangedHandler;
                subscriptionCount += m_SetPoint.GetSubscriptionCount();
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
            // Unsubscribe constant/variable V
            if (m_Var != null)
            {
                m_Var.StateChanged -= AlarmInputChangedHandler;
                m_Var.Unsubscribe();
            }

            // Unsubscribe constant/variable SetPoint
            if (m_SetPoint != null)
            {
                m_SetPoint.StateChanged -= AlarmInputChangedHandler;
                m_SetPoint.Unsubscribe();
            }

            base.Unsubscribe();
        }

        unsafe public override void SwapRDB(AlarmDatabase* pNewAlarmRDB)
        {
            switch (m_pAlarmRT->iClass)
            {
                case CLASS_ANALOG:
                {
 	                ANAALMRDB* anaRDB = (ANAALMRDB*) pNewAlarmRDB;

                    // re-subscribe variableTagV
                    if (m_Var != null)
		            {
			            // The existing subscription is moved to the value source in the new
			            // configuration block. Thresholds and delay pointers are re-read only by
			            // GetRDBThresholds.
			            m_Var.SubscribeTransfer(&anaRDB->sSourcesY.sSource);
                    }

                    // re-subscribe variableTagSetPoint
                    if (m_SetPoint != null)
		            {
			            m_SetPoint.SubscribeTransfer(&anaRDB->sSourcesSetPoint.sSetPoint);
                    }

		        }
                break;

                case CLASS_TS_ANALOG:
		        {
 	                TSANAALMRDB* tsAnaRDB = (TSANAALMRDB*) pNewAlarmRDB;

                    // re-subscribe variableTagV
                    if (m_Var != null)
		            {
			            m_Var.SubscribeTransfer(&tsAnaRDB->sSourcesY.sSource);
                    }

                    // re-subscribe variableTagSetPoint
                    if (m_SetPoint != null)
		            {
			            m_SetPoint.SubscribeTransfer(&tsAnaRDB->sSourcesSetPoint.sSetPoint);
                    }

		        }
                break;
            }
        }

        /// <summary>
        /// Copies the limits and takes pointers into the current configuration block, so it must
        /// run again after that block is replaced.
        /// </summary>
        unsafe private void GetRDBThresholds()
        {
            switch (m_pAlarmRT->iClass)
            {
                case CLASS_ANALOG:
                {
 	                ANAALMRDB *anaRDB = (ANAALMRDB*) m_pAlarmRT->pvRDB;

                    // More alarm info from the AlarmRDB

                    // High Limit threshold
                    High = anaRDB->fHigh;
                    // High High Limit threshold
                    HighHigh = anaRDB->fHighHigh;
                    // Low Limit threshold
                    Low = anaRDB->fLow;
                    // Low Limit Low threshold
                    LowLow = anaRDB->fLowLow;
                    // Analog Deviation threshold
                    Deviation = anaRDB->fDeviation;
                    // Analog Dead band
                    DeadBand = anaRDB->fDeadBand;
                    // Rate of Change threshold
                    Rate = anaRDB->fRate;

                    // Delay pointer for High limit checking
                    pHighDelay = &(anaRDB->sHighDelay);
                    // Delay pointer for HighHigh limit checking
                    pHighHighDelay = &(anaRDB->sHighHighDelay);
                    // Delay pointer for Low limit checking
                    pLowDelay = &(anaRDB->sLowDelay);
                    // Delay pointer for LowLow limit checking
                    pLowLowDelay = &(anaRDB->sLowLowDelay);
                    // Delay pointer for Deviation limit checking
                    pDeviationDelay = &(anaRDB->sDeviationDelay);
		        }
                break;

                case CLASS_TS_ANALOG:
		        {
 	                TSANAALMRDB* tsAnaRDB = (TSANAALMRDB*) m_pAlarmRT->pvRDB;

                    // More alarm info from the AlarmRDB

                    // High Limit threshold
                    High = tsAnaRDB->fHigh;
                    // High High Limit threshold
                    HighHigh = tsAnaRDB->fHighHigh;
                    // Low Limit threshold
                    Low = tsAnaRDB->fLow;
                    // Low Limit Low threshold
                    LowLow = tsAnaRDB->fLowLow;
                    // Analog Deviation threshold
                    Deviation = tsAnaRDB->fDeviation;
                    // Analog Dead band
                    DeadBand = tsAnaRDB->fDeadBand;
                    // Rate of Change threshold
                    Rate = tsAnaRDB->fRate;

                    // Delay pointer for High limit checking
                    pHighDelay = &(tsAnaRDB->sHighDelay);
                    // Delay pointer for HighHigh limit checking
                    pHighHighDelay = &(tsAnaRDB->sHighHighDelay);
                    // Delay pointer for Low limit checking
                    pLowDelay = &(tsAnaRDB->sLowDelay);
                    // Delay pointer for LowLow limit checking
                    pLowLowDelay = &(tsAnaRDB->sLowLowDelay);
                    // Delay pointer for Deviation limit checking
                    pDeviationDelay = &(tsAnaRDB->sDeviationDelay);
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

        unsafe private void SetAlarmState(Int16 newState, float value, [MarshalAs(UnmanagedType.U1)]bool valueChanged, float
            setpoint, [MarshalAs(UnmanagedType.U1)]bool setpointChanged, ulong quality)
        {
            IAlarmEvaluator.AnalogStateChangedArgs Args = null;
	        ANAALMRUNTIME *anaRT = (ANAALMRUNTIME*) m_pAlarmRT;

            // force the state change so the BDD reference count is increased
            // because the alarm instance is in use
            if (valueChanged)
            {
                // The changed flags are kept in the runtime block, so a change seen while the
                // state stays the same is still reported with the next state change.
                anaRT->bValueChanged = 1;
            }

            if (setpointChanged)
	        {
                anaRT->bSetPointChanged = 1;
            }

            // Check that the alarm state is different from the new alarm state, and
            // also if the analog value is the same as before
            if (newState != m_pAlarmRT->iState)
            {
                Args = new IAlarmEvaluator.AnalogStateChangedArgs();
                Args.Value = value;
                Args.ValueChanged = anaRT->bValueChanged == 1;
                Args.Setpoint = setpoint;
                Args.SetpointChanged = anaRT->bSetPointChanged == 1;
                Args.Quality = GetExternalQuality(quality);

                // Let base function do the rest
                base.SetAlarmState(newState, Args);

                // set the changed values back to false after notifying state change
                anaRT->bValueChanged = 0;
                anaRT->bSetPointChanged = 0;
            }
        }
    }
}
