/*
 * Maps an alarm runtime record, given by pointer, to its evaluator.
 */
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.Alarm.Server
{    
    public interface IAlarmEvaluatorFactory
    {        
        unsafe IAlarmEvaluator GetEvaluator([In] ALMRUNTIME* pAlarmRT);
    }
}
