/*
 * Keeps one process-wide stack of event handlers that run when the current AppDomain unloads or
 * the process exits. The static constructor creates the lock and then the single instance, whose
 * constructor subscribes SingletonDomainUnload to both events. AddHandler pushes handlers while
 * holding the lock. The unload callback takes the same lock and calls the handlers from the top of
 * the stack, so the handler added last runs first. The exception type defines only a default
 * constructor and a serialization constructor.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CrtImplementationDetails
{
    [Serializable]
internal class OpenMPWithMultipleAppdomainsException : Exception
{
    protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
      : base(info, context) {
    }
    public OpenMPWithMultipleAppdomainsException() {
    }
}

internal class ModuleUninitializer : Stack
{
    private static object @lock;
    internal static ModuleUninitializer _ModuleUninitializer;

    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler) {
      bool lockTaken = false;
      // Marks the following try/finally as a constrained region, so the lock release in the
      // finally block is prepared ahead of time.
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
          Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
          // Prepares the handler now, so it can later be invoked inside the unload callback's
          // constrained region.
          RuntimeHelpers.PrepareDelegate(handler);
          base.Push(handler);
      }
      finally {
          if (lockTaken)
              Monitor.Exit(ModuleUninitializer.@lock);
      }
    }
    [SecurityCritical]
    static ModuleUninitializer() {
      ModuleUninitializer.@lock = new object();
      ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
    }
    [SecuritySafeCritical]
    private ModuleUninitializer() {
      EventHandler handler = new EventHandler(SingletonDomainUnload);
      AppDomain.CurrentDomain.DomainUnload += handler;
      AppDomain.CurrentDomain.ProcessExit += handler;
    }
    [SecurityCritical]
    [PrePrepareMethod]
    private void SingletonDomainUnload(object source, EventArgs arguments) {
      bool lockTaken = false;
      RuntimeHelpers.PrepareConstrainedRegions();
      try {
          Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
          foreach (EventHandler handler in this)
              handler(source, arguments);
      }
      finally {
          if (lockTaken)
              Monitor.Exit(ModuleUninitializer.@lock);
      }
    }
}
}
