// The parts keep global state (NLog's configuration, the registry, default task managers), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>Marks the method the runtime calls when the test assembly loads (not in net48 itself).</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    internal static class Start
    {
        /// <summary>
        /// Windows Forms reads DISPLAY once, when its first type loads, so the tests' display is
        /// there before any test runs.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void EnsureDisplay()
        {
            TimeSync.Display.Ensure();
        }
    }
}
