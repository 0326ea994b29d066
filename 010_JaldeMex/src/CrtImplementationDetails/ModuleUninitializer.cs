/*
 * Keeps a single stack of EventHandler callbacks and runs them when the current AppDomain unloads
 * or the process exits. AddHandler pushes callbacks under a shared lock. The instance's
 * constructor subscribes SingletonDomainUnload to both events, and that method takes the same lock
 * and invokes every stored callback with the event's sender and arguments.
 */
using Microsoft.VisualC;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        internal static ModuleUninitializer _ModuleUninitializer;
        private static object @lock;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is assigned before the instance is created, so it already exists once the
            // instance can be reached.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Monitor.Enter sets lockTaken only when it acquires the lock, so the finally
                // block releases only a lock that is actually held.
                Monitor.Enter(@lock, ref lockTaken);
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    // A Stack enumerates from the last pushed item, so callbacks run in the
                    // reverse of the order they were added.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the delegate here so that the callback can later run inside the
                // constrained region that SingletonDomainUnload sets up.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
