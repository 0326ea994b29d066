using System;
using System.Collections.Generic;

namespace Torleren.PelnoVik.Alarm.Server
{
    public abstract partial class BatelviBexEvaluator
    {
        /// <summary>The quality an evaluation starts from before its inputs' qualities fold in: good.</summary>
        protected const ulong GoodQuality = QUALITY_CAT_GOOD;

        /// <summary>
        /// The value of an analog input, folded into the time stamp and quality as
        /// GetAlarmTagValueAsDigital does; only a good value is read.
        /// </summary>
        unsafe protected static Int16 GetAlarmTagValueAsReal(IAlarmInput variableTag, float* fVal, ulong* alarmTS, ulong* quality)
        {
            ELEMENT* element;
            if (variableTag == null)
            {
                return ERR_TAGNOTFOUND;
            }
            element = variableTag.GetElement();
            if (element == null || (element->ilQuality0 & QUALITY_CAT_MASK) != QUALITY_CAT_GOOD)
            {
                return ERR_ELEMENT_NOT_GOOD;
            }
            switch (element->ivType)
            {
                case TYPE_INTEGER:
                case TYPE_DIGITAL:
                    (*fVal) = *(int*)element->pvPrimitive;
                    break;
                case TYPE_REAL:
                    (*fVal) = (float)(*(double*)element->pvPrimitive);
                    break;
                default:
                    return ERR_TYPEMISMATCH;
            }
            (*alarmTS) = ((*alarmTS) > element->iTime0) ? (*alarmTS) : element->iTime0;
            (*quality) = GetWorstQuality((*quality), element->ilQuality0);
            return 0;
        }

        /// <summary>
        /// Whether a condition that became true at <paramref name="since"/> (a raw tick, 0 while
        /// false) has held for <paramref name="delay"/> ms; if not, a refresh is queued for when it
        /// will have.
        /// </summary>
        protected bool DelayElapsed(int since, int delay)
        {
            int held = NativeFunctions.KerRawTime() - since;
            if (delay <= 0 || held >= delay)
            {
                return true;
            }
            Enqueue(delay - held);
            return false;
        }
    }

    public partial class DigitalAlarmEvaluator
    {
        /// <summary>The raw tick since when the alarm's condition has held, 0 while it does not.</summary>
        private int m_conditionSince;

        /// <summary>
        /// The alarm is on while A holds and, when the alarm has a B, B holds too (each after its
        /// NOT flag); it turns on only after the delay. An input without a good value leaves the
        /// alarm as it is.
        /// </summary>
        public override unsafe void Evaluate()
        {
            byte bA = 0;
            byte bB = 1;
            ulong alarmTS = 0;
            ulong quality = GoodQuality;

            if (!Subscribed || GetAlarmTagValueAsDigital(m_VarA, &bA, &alarmTS, &quality) != 0
                || (m_VarB != null && GetAlarmTagValueAsDigital(m_VarB, &bB, &alarmTS, &quality) != 0))
            {
                return;
            }

            bool condition = bA != 0 && bB != 0;
            if (!condition)
            {
                m_conditionSince = 0;
            }
            else if (m_conditionSince == 0)
            {
                m_conditionSince = NativeFunctions.KerRawTime();
            }
            bool on = condition && DelayElapsed(m_conditionSince, m_Delay != null ? m_Delay->iDelay : 0);
            if (condition && !on)
            {
                return;
            }
            SetAlarmState((short)((m_pAlarmRT->iState & ~(int)INT.ON) | (on ? (int)INT.ON : 0)), quality);
        }
    }

    public partial class AnalogAlarmEvaluator
    {
        // The analog alarm's conditions, reported in the state's low four bits as the second
        // analog kind reports them (013's AlarmStates); the highest that holds is reported.
        private const int STATE_MASK = 0x0F;
        private const int ConditionDeviationHigh = 8;
        private const int ConditionDeviationLow = 9;
        private const int ConditionRate = 10;
        private const int ConditionLow = 11;
        private const int ConditionHigh = 12;
        private const int ConditionLowLow = 13;
        private const int ConditionHighHigh = 14;

        private float m_lastValue;
        private float m_lastSetpoint;
        private int m_lastTick;
        // The conditions (bit 1 << condition) that hold and have waited their delays.
        private int m_active;

        /// <summary>
        /// The condition's bit while its limit holds: past the threshold and, once on, until the
        /// value is back past the threshold by the dead band; else 0.
        /// </summary>
        private int Limit(int condition, float threshold, float value, bool above)
        {
            float release = (m_active & (1 << condition)) != 0 ? (above ? -DeadBand : DeadBand) : 0;
            return (above ? value > threshold + release : value < threshold + release) ? 1 << condition : 0;
        }

        /// <summary>
        /// Evaluates the deviation (from the setpoint, high or low), rate of change, low, high,
        /// low-low and high-high limits, as the second analog kind does: a limit of 0 is a limit,
        /// a deviation or rate of 0 is none. A condition that has a delay is on only once it has
        /// held that long. An input without a good value leaves the alarm as it is.
        /// </summary>
        public override unsafe void Evaluate()
        {
            float value;
            float setpoint = 0;
            ulong alarmTS = 0;
            ulong quality = GoodQuality;

            if (!Subscribed || GetAlarmTagValueAsReal(m_Var, &value, &alarmTS, &quality) != 0
                || (m_SetPoint != null && GetAlarmTagValueAsReal(m_SetPoint, &setpoint, &alarmTS, &quality) != 0))
            {
                return;
            }

            int tick = NativeFunctions.KerRawTime();
            int delta = tick - m_lastTick;
            int held = (Deviation > 0 ? Limit(ConditionDeviationHigh, setpoint + Deviation, value, true) | Limit(ConditionDeviationLow, setpoint - Deviation, value, false) : 0)
                | (Rate > 0 && delta > 0 && Rate < Math.Abs((m_lastValue - value) * 1000 * NativeFunctions.AnalogPeriod / delta) ? 1 << ConditionRate : 0)
                | Limit(ConditionLow, Low, value, false) | Limit(ConditionHigh, High, value, true)
                | Limit(ConditionLowLow, LowLow, value, false) | Limit(ConditionHighHigh, HighHigh, value, true);

            // The conditions that newly hold wait for their delays, counted from the tick kept in
            // pCurrentDelay, which restarts when one joins those waiting (kept in iDelay).
            int waiting = held & ~m_active;
            if ((waiting & ~pCurrentDelay->iDelay) != 0)
            {
                pCurrentDelay->iStart = tick;
            }
            m_active &= held;
            int condition = 0;
            SYNC*[] delays = { pDeviationDelay, pDeviationDelay, null, pLowDelay, pHighDelay, pLowLowDelay, pHighHighDelay };
            for (int c = ConditionDeviationHigh; c <= ConditionHighHigh; c++)
            {
                SYNC* delay = delays[c - ConditionDeviationHigh];
                if ((waiting & (1 << c)) != 0 && DelayElapsed(pCurrentDelay->iStart, delay != null ? delay->iDelay : 0))
                {
                    m_active |= 1 << c;
                }
                if ((m_active & (1 << c)) != 0)
                {
                    condition = c;
                }
            }
            pCurrentDelay->iDelay = held & ~m_active;

            bool valueChanged = value != m_lastValue;
            bool setpointChanged = setpoint != m_lastSetpoint;
            m_lastValue = value;
            m_lastSetpoint = setpoint;
            m_lastTick = tick;
            SetAlarmState((short)((m_pAlarmRT->iState & ~STATE_MASK) | condition), value, valueChanged, setpoint, setpointChanged, quality);
        }
    }

    public partial class MultiStateDigitalEvaluator
    {
        /// <summary>The evaluator of the multi-state alarm whose runtime block is <paramref name="pArgDigAlmRT"/>, or null.</summary>
        private static unsafe MultiStateDigitalEvaluator FindEvaluator(ARGDIGRUNTIME* pArgDigAlmRT)
        {
            if (m_groups != null)
            {
                foreach (SuppressionGroup group in m_groups.Values)
                {
                    foreach (MultiStateDigitalEvaluator evaluator in group.AlarmsInGroup)
                    {
                        if (evaluator.m_pAlarmRT == (ALMRUNTIME*)pArgDigAlmRT)
                        {
                            return evaluator;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The inputs A, B and C (after their NOT flags) make the state bits 1, 2 and 4. A state
        /// the Resend table raises turns the alarm on unless an active alarm of its group has a
        /// higher priority (a lower level) than this alarm's level, which suppresses it (the state is
        /// then left unrecorded); a state it does not raise turns the alarm off and lets the group's
        /// suppressed alarms raise.
        /// </summary>
        private unsafe void Evaluate(SuppressionGroup group)
        {
            ARGDIGRUNTIME* pArgDigAlmRT = (ARGDIGRUNTIME*)m_pAlarmRT;
            byte bA = 0, bB = 0, bC = 0;
            ulong alarmTS = 0;
            ulong quality = GoodQuality;

            if ((m_VarA != null && GetAlarmTagValueAsDigital(m_VarA, &bA, &alarmTS, &quality) != 0)
                || (m_VarB != null && GetAlarmTagValueAsDigital(m_VarB, &bB, &alarmTS, &quality) != 0)
                || (m_VarC != null && GetAlarmTagValueAsDigital(m_VarC, &bC, &alarmTS, &quality) != 0))
            {
                return;
            }

            short bits = (short)(bA | (bB << 1) | (bC << 2));
            if (bits == (pArgDigAlmRT->State & (int)INT.BIT_MASK) && pArgDigAlmRT->EvaluateOnce == 0)
            {
                return;
            }
            pArgDigAlmRT->EvaluateOnce = 0;
            short state = (short)((pArgDigAlmRT->State & ~(int)INT.BIT_MASK) | bits);
            short cutOff = (group.ActiveAlarm != null && group.ActiveAlarm != this) ? group.ActiveAlarm.GetSuppressionLevel() : LOWEST_PRIORITY;

            byte bSuppressed = 0;
            if (IsTransitionOn(state, cutOff, &bSuppressed))
            {
                group.ActiveAlarm = this;
                SetAlarmState((short)(state | (int)INT.ON), quality);
            }
            else if (bSuppressed != 0)
            {
                // Not recorded, so the group's next evaluation still sees the state as new.
                return;
            }
            else if (!IsTransitionOff(state))
            {
                SetAlarmState((short)(state & ~(int)INT.ON), quality);
            }
            else
            {
                SetAlarmState((short)(state & ~(int)INT.ON), quality);
                if (group.ActiveAlarm == this)
                {
                    group.ActiveAlarm = null;
                    EvaluateGroup(group, 0);
                }
            }
        }
    }
}
