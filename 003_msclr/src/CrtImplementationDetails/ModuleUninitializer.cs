/*
 * Keeps a process-wide stack of shutdown handlers and runs them when the current AppDomain unloads
 * or the process exits. The static constructor builds the single instance, and its constructor
 * hooks SingletonDomainUnload to both events. AddHandler pushes handlers, and the unload handler
 * walks the stack, so handlers run newest first. One static lock guards both pushing and running.
 */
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
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter sets lockTaken only once the lock is held, so the finally block
            // releases the lock only if it was actually acquired.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Prepares the handler for use in a constrained execution region, so it is ready
                // before shutdown calls it.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler value = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += value;
            AppDomain.CurrentDomain.ProcessExit += value;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // The lock stays held while the handlers run, and a push during this enumeration
                // would make the Stack enumerator throw, so handlers should not call AddHandler.
                IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EventHandler eventHandler = (EventHandler)enumerator.Current;
                        eventHandler(source, arguments);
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
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        private static object @lock = new object();

        internal static ModuleUninitializer _ModuleUninitializer;
    }
}
