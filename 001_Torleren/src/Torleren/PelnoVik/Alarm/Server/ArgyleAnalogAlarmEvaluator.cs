/*
 * Evaluates an analog alarm from three inputs, a process value, a setpoint and a trigger, against
 * limits in the alarm's database record, and writes the result into its runtime record. Each
 * Evaluate picks one alarm class: deviation from setpoint, rate of change, low, high, low-low and
 * high-high, each later match replacing an earlier one. Hysteresis keeps an active class on until
 * the value has cleared its limit by that amount. Subscribe subscribes each input and sends its
 * StateChanged event to OnAlarmInputChanged, Unsubscribe undoes this, and SwapRDB moves the inputs
 * onto the tag references of a new record.
 */
using System;
using Torleren.PelnoVik.Kernel;
using Torleren.Diagnostics;


namespace Torleren.PelnoVik.Alarm.Server
{
    public partial class ArgyleAnalogAlarmEvaluator : BatelviBexEvaluator
    {
        /// <summary>
        /// The low six bits of wState hold the alarm class; the larger constants are single flag
        /// bits above that mask.
        /// </summary>
        private const int AlarmClassMask = 63;
        private const short AlarmClassDeviationHigh = 8;
        private const short AlarmClassDeviationLow = 9;
        private const short AlarmClassRateOfChange = 10;
        private const short AlarmClassLow = 11;
        private const short AlarmClassHigh = 12;
        private const short AlarmClassLowLow = 13;
        private const short AlarmClassHighHigh = 14;
        private const int AlarmNewCondition = 256;
        private const int AlarmDisabled = 512;
        private const int AlarmAssigned = 1024;
        private const int AlarmConfirmed = 2048;
        private const int AlarmRunFlag = 32768;
        private const ulong InitialQuality = 192;

        /// <summary>
        /// Raw tick of the previous Evaluate call, used for the rate-of-change interval. It starts
        /// at 0, so the first interval runs from tick 0.
        /// </summary>
        private int m_lastAnaTick;
        private IAlarmInput m_Var;
        private IAlarmInput m_SetPoint;
        private IAlarmInput m_Trigger;

        public override unsafe void Evaluate()
        {
            ARGANARUNTIME* pThisRT = (ARGANARUNTIME*)m_pAlarmRT;
            ARGANARDB* pThisRDB = (ARGANARDB*)m_pAlarmRT->pRDB;
            short newAlarmState = 0;
            float fVar;
            float fSetPoint;
            ulong timeStamp = 0;
            // Both start from the current class so a class change can be detected later; of the
            // old flags, only the new-condition bit is carried over.
            newAlarmState = (short)(m_pAlarmRT->wState & AlarmClassMask);
            short previousAlarmState = (short)(m_pAlarmRT->wState & AlarmClassMask);
            short conditionFlags = (short)(m_pAlarmRT->wState & AlarmNewCondition);
            short changeState = 0;
            ulong qualityAndSeq = InitialQuality;

            int iMillis;
            int iOnTicks;
            uint uiSecs;

            // Read before any evaluation and stored in m_lastAnaTick at the end, even when
            // evaluation is skipped.
            iOnTicks = NativeFunctions.KerRawTime();

            // Unsubscribed or disabled alarms skip evaluation; only the transition reset and tick
            // update below still run.
            if (Subscribed && (pThisRT->wState & AlarmDisabled) == 0)
            {
                double dTmp;
                dTmp = m_Var.GetElement()->dwValue;
                fVar = (float)dTmp;
                timeStamp = m_Var.GetElement()->stTime;
                qualityAndSeq = m_Var.GetElement()->qwQuality;
                short trigger;
                trigger = (short)(m_Trigger.GetElement()->dwValue);
                // The event time is the later of the value and trigger timestamps.
                if (timeStamp < m_Trigger.GetElement()->stTime)
                {
                    timeStamp = m_Trigger.GetElement()->stTime;
                }
                dTmp = m_SetPoint.GetElement()->dwValue;
                fSetPoint = (float)dTmp;


                // Quality combines the value and the setpoint; the trigger's quality is not
                // included.
                qualityAndSeq = GetWorstQuality(qualityAndSeq, m_SetPoint.GetElement()->qwQuality);

                short runFlag = (short)(pThisRT->wState & AlarmRunFlag);

                iMillis = NativeFunctions.ConvertLongToInt((long)timeStamp);
                // This takes the millisecond within the second: for example, 25,678,901 ticks %
                // 10,000,000 = 5,678,901, and / 10,000 = 567.
                uiSecs = (uint)(timeStamp % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMillisecond);

                // Find if any alarms are on or off.

                newAlarmState = 0;      // clear the alarm state
                // The previous value is kept before f1 is overwritten, for the rate-of-change
                // check.
                float fOldVar = pThisRT->f1;

                pThisRT->f1 = fVar;
                pThisRT->wCurrState = trigger;
                pThisRT->iCount++;

                // f2 holds the last setpoint seen. On a change with a nonzero iOnDelay, deviation
                // checking waits until iMillis reaches the stored time. For example, at 5,000 with
                // a delay of 2,000, iTransitionTime becomes 7,000 and is cleared on the first call
                // at or after 7,000.
                if (pThisRT->f2 != fSetPoint)
                {
                    // Setpoint change - transition timer reset
                    if (pThisRDB->iOnDelay != 0)
                    {
                        int iVar;

                        iVar = iMillis + pThisRDB->iOnDelay;
                        pThisRT->iTransitionTime = iVar;
                    }
                    else
                    {
                        pThisRT->iTransitionTime = 0;
                    }
                    pThisRT->f2 = fSetPoint;
                }
                else
                {
                    if (pThisRT->iTransitionTime <= iMillis)
                    {
                        pThisRT->iTransitionTime = 0;
                    }
                }
                // see if we are in deadband
                if (pThisRDB->fDeadband > 0)
                {
                    // Deviation is re-evaluated only once no transition delay is pending; during
                    // the delay the else branch holds the current deviation class.
                    if (pThisRT->iTransitionTime == 0)
                    {
                        bool bHiAlarmCondition;
                        bool bLoAlarmCondition;

                        int loFlags = 0;
                        int hiFlags = 0;

                        if ((pThisRT->wState & AlarmClassMask) == AlarmClassDeviationHigh)
                        {
                            hiFlags = 1;
                        }
                        else if ((pThisRT->wState & AlarmClassMask) == AlarmClassDeviationLow)
                        {
                            loFlags = 1;
                        }

                        // Low Alarm condition
                        if (loFlags != 0)
                        {
                            // With setpoint 50, deadband 5 and hysteresis 1, a low deviation
                            // starts below 45 and, once active, holds while the value is below 46.
                            // The high side starts above 55 and holds above 54.
                            bLoAlarmCondition = fVar < (fSetPoint - pThisRDB->fDeadband + pThisRDB->fHisteresis);
                        }
                        else
                        {
                            bLoAlarmCondition = fVar < (fSetPoint - pThisRDB->fDeadband);
                        }
                        if (bLoAlarmCondition)
                        {
                            newAlarmState = AlarmClassDeviationLow;
                        }

                        // Hi alarm condition
                        if (hiFlags != 0)
                        {
                            bHiAlarmCondition = fVar > (fSetPoint + pThisRDB->fDeadband - pThisRDB->fHisteresis);
                        }
                        else
                        {
                            bHiAlarmCondition = fVar > (fSetPoint + pThisRDB->fDeadband);
                        }
                        if (bHiAlarmCondition)
                        {
                            newAlarmState = AlarmClassDeviationHigh;
                        }


                        // 8 | 9 is 9, and newAlarmState is 0, 8 or 9 here, so this is true for
                        // either deviation class. The on time is then taken from the setpoint's
                        // timestamp when that is later.
                        if ((newAlarmState & (AlarmClassDeviationHigh | AlarmClassDeviationLow)) != 0)
                        {
                            if (timeStamp < m_SetPoint.GetElement()->stTime)
                            {
                                timeStamp = m_SetPoint.GetElement()->stTime;
                            }
                            // Calculate on time
                            iMillis = NativeFunctions.ConvertLongToInt((long)timeStamp);
                            uiSecs = (uint)(timeStamp % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMillisecond);
                        }
                    }
                    else
                    {
                        if ((pThisRT->wState & AlarmClassMask) == AlarmClassDeviationLow)
                        {
                            newAlarmState = AlarmClassDeviationLow;
                        }
                        else if ((pThisRT->wState & AlarmClassMask) == AlarmClassDeviationHigh)
                        {
                            newAlarmState = AlarmClassDeviationHigh;
                        }
                    }
                }

                // Start rate-of-change alarm evaluation
                if (pThisRDB->fRampUp > 0)
                {
                    float fRateOfChange;
                    // The interval since the previous call, in raw ticks. A zero or negative interval
                    // (for example after the tick counter wraps) skips the check.
                    int delta = iOnTicks - m_lastAnaTick;

                    if (delta > 0)
                    {
                        // delta is positive here, so the division gives a finite rate.
                        fRateOfChange = (fOldVar - fVar) * 1000 * NativeFunctions.AnalogPeriod / delta;
                        // The absolute rate is compared, so a fall trips the alarm as readily as a
                        // rise.
                        if (pThisRDB->fRampUp < Math.Abs(fRateOfChange))
                        {
                            newAlarmState = AlarmClassRateOfChange;
                        }
                    }
                }
                // End rate-of-change evaluation

                {
                    // The four limit checks run in this order and each match overwrites
                    // newAlarmState. High-high therefore wins over low-low, then high, low, rate
                    // of change and deviation.
                    bool bLoCond;
                    bool bLowActive;
                    // Low counts as active in either low class, so a drop from LowLow to Low still
                    // uses the hysteresis band. With fLoLim 20 and hysteresis 2, Low starts below
                    // 20 and holds until the value reaches 22.
                    if ((pThisRT->wState & AlarmClassMask) == AlarmClassLow || (pThisRT->wState & AlarmClassMask) == AlarmClassLowLow) { bLowActive = true; }
                    else { bLowActive = false; }
                    if (bLowActive)
                    {
                        bLoCond = fVar < pThisRDB->fLoLim + pThisRDB->fHisteresis;
                    }
                    else
                    {
                        bLoCond = fVar < pThisRDB->fLoLim;
                    }
                    if (bLoCond)
                    {
                        newAlarmState = AlarmClassLow;
                    }
                }
                {
                    bool bHiCond;
                    bool bHighActive;
                    if ((pThisRT->wState & AlarmClassMask) == AlarmClassHigh || (pThisRT->wState & AlarmClassMask) == AlarmClassHighHigh) { bHighActive = true; }
                    else { bHighActive = false; }
                    if (bHighActive)
                    {
                        bHiCond = fVar > pThisRDB->fHiLim - pThisRDB->fHisteresis;
                    }
                    else
                    {
                        bHiCond = fVar > pThisRDB->fHiLim;
                    }
                    if (bHiCond)
                    {
                        newAlarmState = AlarmClassHigh;
                    }
                }
                {
                    bool bLoLoCond;
                    bool bLowLowActive;
                    // Only an active LowLow gets the hysteresis allowance on this limit.
                    if ((pThisRT->wState & AlarmClassMask) == AlarmClassLowLow) { bLowLowActive = true; }
                    else { bLowLowActive = false; }
                    if (bLowLowActive)
                    {
                        bLoLoCond = fVar < pThisRDB->fLoLoLim + pThisRDB->fHisteresis;
                    }
                    else
                    {
                        bLoLoCond = fVar < pThisRDB->fLoLoLim;
                    }
                    if (bLoLoCond)
                    {
                        newAlarmState = AlarmClassLowLow;
                    }
                }
                {
                    bool bHiHiCond;
                    bool bHighHighActive;
                    if ((pThisRT->wState & AlarmClassMask) == AlarmClassHighHigh) { bHighHighActive = true; }
                    else { bHighHighActive = false; }
                    if (bHighHighActive)
                    {
                        bHiHiCond = fVar > pThisRDB->fHiHiLim - pThisRDB->fHisteresis;
                    }
                    else
                    {
                        bHiHiCond = fVar > pThisRDB->fHiHiLim;
                    }
                    if (bHiHiCond)
                    {
                        newAlarmState = AlarmClassHighHigh;
                    }
                }
                // The alarm is on only when a class was found and the trigger is nonzero. The on
                // time is stamped, the new-condition bit is set if the class changed, and the old
                // run flag plus the assigned and confirmed bits are added.
                if (newAlarmState != 0 && trigger != 0)
                {
                    NativeFunctions.AlmRuntimeSetOnTime((ALMRUNTIME*)pThisRT, (uint)iMillis, uiSecs);
                    if (newAlarmState != previousAlarmState)
                    {
                        conditionFlags |= AlarmNewCondition;
                    }
                    newAlarmState |= (short)(runFlag | AlarmAssigned | AlarmConfirmed);
                }
                else if (newAlarmState == 0 || pThisRDB->bSelfAcknowledge == 0)
                {
                    // Off time is stamped when no class is found, or when a class is found with a
                    // zero trigger and bSelfAcknowledge is 0. A class with a zero trigger and
                    // self-acknowledge set leaves both times unchanged, though the class bits
                    // still go into the new state.
                    NativeFunctions.AlmRuntimeSetOffTime((ALMRUNTIME*)pThisRT, (uint)iMillis, uiSecs);
                }
                // SetAlarmState is called only when the class and flags differ from the stored
                // wState.
                if ((newAlarmState | conditionFlags) != m_pAlarmRT->wState)
                {
                    SetAlarmState((short)(newAlarmState | conditionFlags), qualityAndSeq);
                }
            }
            // changeState is 0 here, so a nonzero wTransition is reset to 0 and the change is
            // counted in iCount.
            if (pThisRT->wTransition != changeState)
            {
                pThisRT->wTransition = changeState;
                pThisRT->iCount++;
            }
            m_lastAnaTick = iOnTicks;
        }

        /// <summary>
        /// The base subscription runs first. The initial evaluation delay is set only when more
        /// than one of the three inputs reports an active subscription.
        /// </summary>
        public override void Subscribe(uint pollTime, double dDeadband)
        {
            base.Subscribe(pollTime, dDeadband);
            m_Var.Subscribe((int)pollTime, dDeadband);
            m_Var.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_SetPoint.Subscribe((int)pollTime, dDeadband);
            m_SetPoint.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_Trigger.Subscribe((int)pollTime, dDeadband);
            m_Trigger.StateChanged += new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            if (m_Var.GetSubscriptionCount() + m_SetPoint.GetSubscriptionCount() + m_Trigger.GetSubscriptionCount() > 1)
            {
                InitialEvaluationDelay = this.GetInitialEvaluationDelay();
            }
        }


        /// <summary>
        /// Removing a new delegate instance works because delegates compare equal on target and
        /// method. The inputs are released before base.Unsubscribe, the reverse of Subscribe's
        /// order.
        /// </summary>
        public override void Unsubscribe()
        {
            m_Var.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_Var.Unsubscribe();
            m_SetPoint.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_SetPoint.Unsubscribe();
            m_Trigger.StateChanged -= new IAlarmInput.StateChangedHandler(AlarmInputChangedHandler);
            m_Trigger.Unsubscribe();
            base.Unsubscribe();
        }

        /// <summary>
        /// Each input moves to the lone tag reference in the matching field of the new record;
        /// SubscribeTransfer resubscribes it there.
        /// </summary>
        public override unsafe void SwapRDB(AlarmDatabase* pAlarmRDB)
        {
            ARGANARDB* ps = (ARGANARDB*)pAlarmRDB;
            m_Var.SubscribeTransfer(&ps->ltrVAR_TAG);
            m_SetPoint.SubscribeTransfer(&ps->ltrSETPOINTTAG);
            m_Trigger.SubscribeTransfer(&ps->ltrTRIGGER_TAG);

        }

        private void AlarmInputChangedHandler(IAlarmInput var)
        {
            OnAlarmInputChanged();
        }

        /// <summary>
        /// Both branches forward the flag unchanged to the base class; base.Dispose(true) sits in a
        /// finally block, so it runs even if the try block throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
