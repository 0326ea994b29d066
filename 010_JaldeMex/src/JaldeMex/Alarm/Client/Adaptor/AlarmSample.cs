using System;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// One sample of an alarm's trend: when (a UTC file time), its value and the alarm's comment.
    /// </summary>
    public class AlarmSample
    {
        public long Time { get; set; }

        public AlarmValue Value { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>
    /// The value of a sample: the alarm's state number; Good when the sample is valid, Multiple
    /// when several changes fall in its period.
    /// </summary>
    public class AlarmValue
    {
        public AlarmValue(short state)
        {
            State = state;
        }

        public short State { get; private set; }

        public bool Good { get; set; }

        public bool Multiple { get; set; }
    }
}
