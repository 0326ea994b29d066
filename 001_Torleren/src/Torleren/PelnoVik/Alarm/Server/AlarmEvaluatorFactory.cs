using System;

namespace Torleren.PelnoVik.Alarm.Server
{
    /// <summary>
    /// Gives the native alarm process the evaluator of each alarm, by the alarm's class: digital
    /// (0, advanced 2, time-stamped 8) and analog (1, time-stamped 9), as their evaluators name
    /// them; multi-state digital 3, as 013's AlarmType names it and 003's multi-state readers test
    /// it; the second analog kind 4, the class besides 1 and 9 that 001's threshold set and 003's
    /// threshold copiers read limits from; high-resolution 6, 013's AlarmType's Timestamped, the
    /// one class besides these that AlarmPropTypeToSupport gives support bits to. Each evaluator
    /// uses the engine the factory was made with.
    /// </summary>
    public class AlarmEvaluatorFactory : IAlarmEvaluatorFactory
    {
        public const short ClassDigital = 0;
        public const short ClassAnalog = 1;
        public const short ClassAdvancedDigital = 2;
        public const short ClassMultiStateDigital = 3;
        public const short ClassArgyleAnalog = 4;
        public const short ClassHighResolution = 6;
        public const short ClassTimeStampedDigital = 8;
        public const short ClassTimeStampedAnalog = 9;

        private readonly IAlarmEngine m_engine;

        public AlarmEvaluatorFactory(IAlarmEngine engine)
        {
            m_engine = engine;
        }

        /// <summary>The alarm's evaluator, or null for a class that has none.</summary>
        public unsafe IAlarmEvaluator GetEvaluator(ALMRUNTIME* pAlarmRT)
        {
            switch (pAlarmRT->iClass)
            {
                case ClassDigital:
                case ClassAdvancedDigital:
                case ClassTimeStampedDigital:
                    return new DigitalAlarmEvaluator(pAlarmRT, m_engine);
                case ClassAnalog:
                case ClassTimeStampedAnalog:
                    return new AnalogAlarmEvaluator(pAlarmRT, m_engine);
                case ClassMultiStateDigital:
                    return new MultiStateDigitalEvaluator(pAlarmRT, m_engine);
                case ClassArgyleAnalog:
                    return new ArgyleAnalogAlarmEvaluator(pAlarmRT, m_engine);
                case ClassHighResolution:
                    return new HighResAlarmEvaluator(pAlarmRT, m_engine);
                default:
                    return null;
            }
        }
    }
}
