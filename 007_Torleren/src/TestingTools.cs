/*
 * Holds one kernel task queue in static state, shared by every caller. GetKernelTaskQueue creates
 * it on first use under a fixed name, and ReleaseKernelTaskQueue releases it.
 */
using Torleren.PelnoVik.Kernel;
using Torleren.PelnoVik.PlatformTran;
using Torleren.Platform.Data;
using Torleren.Platform.Instrumentation.PerformanceCounters;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

public class TestingTools
{
    #region KernelTaskQueue Stuff"
    static KernelTaskQueue _kernelTaskQueue = null;

    public static KernelTaskQueue GetKernelTaskQueue()
    {
        // A null field means no queue exists yet, either because none was created or because the
        // last one was released.
        if (_kernelTaskQueue == null)
        {
            _kernelTaskQueue = KernelTaskQueue.Initialise("TestingTools.General");
        }

        return _kernelTaskQueue;
    }

    public static void ReleaseKernelTaskQueue()
    {
        // The field is cleared after release, so a later GetKernelTaskQueue creates a new
        // queue.
        if (_kernelTaskQueue != null)
        {
            KernelTaskQueue.Release(_kernelTaskQueue);
            _kernelTaskQueue = null;
        }
    }
    #endregion
}
