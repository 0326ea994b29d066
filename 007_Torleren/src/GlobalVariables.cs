/*
 * Process-wide statics: performance counters each paired with a bool, and a "ProcID:<id> " prefix
 * computed once from the current process ID.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal abstract class GlobalVariables
{
    // Fields
    public static List<KeyValuePair<PerformanceCounter, bool>> _perfCounters = new List<KeyValuePair<PerformanceCounter, bool>>();
    public static string _procIDInfo = string.Format("ProcID:{0} ", Process.GetCurrentProcess().Id);
}
