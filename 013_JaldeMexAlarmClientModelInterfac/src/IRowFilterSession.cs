/*
 * Pairs a browser and a builder for one row filter, and is released by disposing it.
 */
using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IRowFilterSession : IDisposable
    {
        IRowFilterBrowser Browser { get; }

        IRowFilterBuilder Builder { get; }
    }
}
