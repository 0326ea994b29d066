using System;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.Alarm.Server
{
    /// <summary>
    /// The evaluator of one alarm, as the native alarm process drives it: it subscribes the
    /// alarm's inputs, evaluates the alarm when the engine refreshes it, and reports each new
    /// alarm state through <see cref="OnStateChanged"/>.
    /// </summary>
    public interface IAlarmEvaluator : IDisposable
    {
        event StateChangedHandler OnStateChanged;

        unsafe ALMRUNTIME* AlarmRuntime { get; }

        bool Subscribed { [return: MarshalAs(UnmanagedType.U1)] get; }

        void Subscribe(uint pollTime, double dDeadband);

        void Unsubscribe();

        void Evaluate();

        unsafe void SwapRDB(AlarmDatabase* pNewRDB);

        void OnAlarmInputChanged();

        /// <summary>Raised with the evaluator as sender and the alarm's new state.</summary>
        public delegate void StateChangedHandler(IAlarmEvaluator sender, StateChangedArgs args);

        /// <summary>A new alarm state and its quality (the external form of the inputs' worst quality).</summary>
        public class StateChangedArgs : EventArgs
        {
            public short State { get; set; }

            public uint Quality { get; set; }
        }

        /// <summary>An analog alarm's new state, with the value and setpoint it was evaluated on.</summary>
        public class AnalogStateChangedArgs : StateChangedArgs
        {
            public float Value { get; set; }

            public bool ValueChanged { get; set; }

            public float Setpoint { get; set; }

            public bool SetpointChanged { get; set; }
        }
    }

    /// <summary>How an input's raw value is scaled into engineering units (the runtime's default).</summary>
    public enum ScaleMode
    {
        Default
    }
}
