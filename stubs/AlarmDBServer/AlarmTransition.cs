// Stand-in for the alarm database server library (JaldeMex.Alarm.DB.Server) that 001 calls, which
// is not here: the members 001 calls, written from its callers. A transition is written to the
// alarm journal, which here is the platform log (category "AlarmJournal"); the archiving
// scheduler is only held by 001.
using System.Diagnostics;
using Torleren.Platform.Logging;

/// <summary>The state bits of an alarm transition (bits 0-3 and 11 of the alarm's state word).</summary>
public enum _ALARM_STATE
{
}

/// <summary>The operator actions the alarm journal records.</summary>
public enum _ALARM_ACTION
{
    ALARM_ACTION_UNACK,
}

namespace JaldeMex.Alarm.DB.Server
{
    /// <summary>Records the transitions of alarms in the alarm journal.</summary>
    public static class AlarmTransition
    {
        public static void CreateTransition(uint objectId, _ALARM_STATE state, long timestamp, string description, short acqError, float? setpoint, float? value, int quality)
        {
            Logger.Write("alarm {0} state 0x{1:X} at {2}: {3} error {4} setpoint {5} value {6} quality 0x{7:X}", 0, TraceEventType.Information, "AlarmJournal",
                objectId, (int)state, timestamp, description, acqError, setpoint, value, quality);
        }

        public static void CreateTransition(uint objectId, _ALARM_ACTION action, long timestamp)
        {
            Logger.Write("alarm {0} action {1} at {2}", 0, TraceEventType.Information, "AlarmJournal", objectId, action, timestamp);
        }
    }

    /// <summary>The scheduler of the alarm database's archiving, held by the alarm server.</summary>
    public class AlarmArchivingScheduler
    {
    }
}
