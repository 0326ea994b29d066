using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    public abstract partial class BatelviBexEvaluator
    {
        /// <summary>An input on the source's tag, or null when the source names no tag.</summary>
        protected static unsafe IAlarmInput CreateInput(LONETAGREF* source)
        {
            return source->TagRef.hTag == -1 ? null : new AlarmInputIOTag(source);
        }
    }

    public partial class DigitalAlarmEvaluator
    {
        /// <summary>A digital alarm on inputs A and B (an advanced digital alarm has A only).</summary>
        public unsafe DigitalAlarmEvaluator(ALMRUNTIME* pAlarmRT, IAlarmEngine engine) : base(pAlarmRT, engine)
        {
            switch (pAlarmRT->iClass)
            {
                case CLASS_DIGITAL:
                    m_VarA = CreateInput(&((DIGALMRDB*)pAlarmRT->pvRDB)->sSourcesY.sSource1);
                    m_VarB = CreateInput(&((DIGALMRDB*)pAlarmRT->pvRDB)->sSourcesY.sSource2);
                    break;
                case CLASS_ADVANCED_DIGITAL:
                    m_VarA = CreateInput(&((ADVALMRDB*)pAlarmRT->pvRDB)->sSourcesADV.sSource1);
                    break;
                case CLASS_TS_DIGITAL:
                    m_VarA = CreateInput(&((TSDIGALMRDB*)pAlarmRT->pvRDB)->sSourcesY.sSource1);
                    m_VarB = CreateInput(&((TSDIGALMRDB*)pAlarmRT->pvRDB)->sSourcesY.sSource2);
                    break;
            }
            m_Delay = GetRDBDelay();
        }
    }

    public partial class AnalogAlarmEvaluator
    {
        /// <summary>An analog alarm on its value and setpoint, with the limits and delays of its configuration.</summary>
        public unsafe AnalogAlarmEvaluator(ALMRUNTIME* pAlarmRT, IAlarmEngine engine) : base(pAlarmRT, engine)
        {
            if (pAlarmRT->iClass == CLASS_TS_ANALOG)
            {
                m_Var = CreateInput(&((TSANAALMRDB*)pAlarmRT->pvRDB)->sSourcesY.sSource);
                m_SetPoint = CreateInput(&((TSANAALMRDB*)pAlarmRT->pvRDB)->sSourcesSetPoint.sSetPoint);
            }
            else
            {
                m_Var = CreateInput(&((ANAALMRDB*)pAlarmRT->pvRDB)->sSourcesY.sSource);
                m_SetPoint = CreateInput(&((ANAALMRDB*)pAlarmRT->pvRDB)->sSourcesSetPoint.sSetPoint);
            }
            GetRDBThresholds();
            pCurrentDelay = (SYNC*)Module1.@new((uint)sizeof(SYNC));
            pCurrentDelay->iDelay = 0;
            pCurrentDelay->iStart = 0;
        }
    }

    public partial class MultiStateDigitalEvaluator
    {
        /// <summary>A multi-state digital alarm on inputs A, B and C.</summary>
        public unsafe MultiStateDigitalEvaluator(ALMRUNTIME* pAlarmRT, IAlarmEngine engine) : base(pAlarmRT, engine)
        {
            ARGDIGRDB* pDB = ((ARGDIGRUNTIME*)pAlarmRT)->RDB;
            m_VarA = CreateInput(&pDB->VarA);
            m_VarB = CreateInput(&pDB->VarB);
            m_VarC = CreateInput(&pDB->VarC);
        }
    }

    public partial class HighResAlarmEvaluator
    {
        /// <summary>A high-resolution alarm on its input, stamped with the time its timer tag reads.</summary>
        public unsafe HighResAlarmEvaluator(ALMRUNTIME* pAlarmRT, IAlarmEngine engine) : base(pAlarmRT, engine)
        {
            HresAlarmDatabase* pDB = ((HRESALMRUNTIME*)pAlarmRT)->RDB;
            m_Var = CreateInput(&pDB->Var);
            m_Timer = CreateInput(&pDB->Timer);
        }
    }

    public partial class ArgyleAnalogAlarmEvaluator
    {
        /// <summary>An analog alarm of the second kind on its value, setpoint and trigger.</summary>
        public unsafe ArgyleAnalogAlarmEvaluator(ALMRUNTIME* pAlarmRT, IAlarmEngine engine) : base(pAlarmRT, engine)
        {
            ARGANARDB* pDB = (ARGANARDB*)pAlarmRT->pRDB;
            m_Var = new AlarmInputIOTag(&pDB->ltrVAR_TAG);
            m_SetPoint = new AlarmInputIOTag(&pDB->ltrSETPOINTTAG);
            m_Trigger = new AlarmInputIOTag(&pDB->ltrTRIGGER_TAG);
        }
    }
}
