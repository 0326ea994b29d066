// Namespaces the decompiled files import without naming any of their types here. An empty
// declaration makes the namespace known.
namespace Torleren.Platform.Instrumentation.PerformanceCounters { }
namespace Torleren.Platform.Net.Message { }
namespace Torleren.Platform.PluginFramework { }
