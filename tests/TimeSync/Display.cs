namespace Tests.TimeSync
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Gives the tests that open windows an X display: the one set, or an Xvfb of their own.
    /// </summary>
    internal static class Display
    {
        private static Process _xvfb;

        public static void Ensure()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                return;
            int number = 100 + Process.GetCurrentProcess().Id % 800;
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", ":" + number + " -nolisten tcp") { UseShellExecute = false });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => _xvfb.Kill();
            StandIns.WaitFor(() => File.Exists("/tmp/.X11-unix/X" + number));
            Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
        }
    }
}
