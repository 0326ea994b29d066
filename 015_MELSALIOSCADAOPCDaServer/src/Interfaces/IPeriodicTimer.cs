/*
 * A timer with a settable Period, Start and Stop, and a TimerExpired event.
 */
using System;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IPeriodicTimer : IDisposable
    {
        bool Active { get; }

        int Period { get; set; }

        void Start();

        void Stop();

        event Action TimerExpired;
    }
}
