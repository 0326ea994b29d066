using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Torleren.PelnoVik.InterProcessComms
{
    /// <summary>
    /// The window and global-object services the runtime processes and the manager share, carried
    /// between processes on this machine: each window registered here listens on a loopback port
    /// named in a file of the folder TORLEREN_IPC_DIR (default: torleren-ipc in the temp folder),
    /// a window title maps to its handle there, and a process publishes its global strings there.
    /// </summary>
    public static class InterOpUtil
    {
        /// <summary>Sends a message to the registered windows of every other process.</summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        private const int WM_COPYDATA = 0x004A;

        private static readonly HashSet<long> OwnWindows = new HashSet<long>();

        public delegate IntPtr WindowProcedure(int msg, IntPtr wParam, IntPtr lParam);

        public enum BuildType
        {
            Release,
            Test
        }

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("TORLEREN_IPC_DIR");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetTempPath(), "torleren-ipc");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// A registered message number for the name, the same in every process.
        /// </summary>
        public static int RegisterWindowMessage(string name)
        {
            int hash = 17;
            foreach (char c in name)
                hash = unchecked(hash * 31 + c);
            return 0xC000 + (int)((uint)hash % 0x4000);
        }

        /// <summary>
        /// Lets other processes send messages to the window; the procedure answers each one.
        /// Disposing the result closes the window to them.
        /// </summary>
        public static IDisposable RegisterWindow(IntPtr hWnd, string windowName, WindowProcedure procedure)
        {
            return new Endpoint(hWnd, windowName, procedure);
        }

        public static IntPtr FindWindow(string className, string windowName)
        {
            string file = TitleFile(windowName);
            long handle;
            if (string.IsNullOrEmpty(windowName) || !File.Exists(file) || !long.TryParse(ReadFile(file), out handle) || PortOf(new IntPtr(handle)) <= 0)
                return IntPtr.Zero;
            try
            {
                // A window whose process has ended leaves its files behind; only a listening one counts.
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, PortOf(new IntPtr(handle)));
                    return new IntPtr(handle);
                }
            }
            catch (SocketException)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sends a message and waits for the window's answer; true when it answers non-zero. For
        /// WM_COPYDATA, lParam points to a CopyDataStruct whose data is carried along.
        /// </summary>
        public static bool SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (hWnd == HWND_BROADCAST)
            {
                bool any = false;
                foreach (string file in Directory.GetFiles(Folder, "window-*"))
                {
                    long handle;
                    if (long.TryParse(Path.GetFileName(file).Substring(7), out handle) && !IsOwnWindow(handle))
                        any |= SendMessage(new IntPtr(handle), msg, wParam, lParam);
                }

                return any;
            }

            int port = PortOf(hWnd);
            if (port <= 0)
                return false;
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    var writer = new BinaryWriter(client.GetStream());
                    writer.Write(msg);
                    writer.Write(wParam.ToInt64());
                    if (msg == WM_COPYDATA)
                    {
                        var data = (WindowMessageCommunication.CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(WindowMessageCommunication.CopyDataStruct));
                        var bytes = new byte[data.cbData];
                        Marshal.Copy(data.lpData, bytes, 0, data.cbData);
                        writer.Write((long)data.dwData);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    else
                    {
                        writer.Write(lParam.ToInt64());
                        writer.Write(0);
                    }

                    writer.Flush();
                    return new BinaryReader(client.GetStream()).ReadInt64() != 0;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Focus is not taken between processes here, so every process may take it.</summary>
        public static bool AllowSetForegroundWindow(int processId)
        {
            return true;
        }

        /// <summary>
        /// The components a running runtime process reports ("C:Name,A:Cluster.Name"), or null
        /// when the process reports none or has ended.
        /// </summary>
        public static string GetTorlerenProcessString(int processId)
        {
            string file = Path.Combine(Folder, "process-" + processId);
            if (!File.Exists(file))
                return null;
            try
            {
                using (Process.GetProcessById(processId))
                    return ReadFile(file);
            }
            catch (ArgumentException)
            {
                File.Delete(file);
                return null;
            }
        }

        /// <summary>Reports the components of the calling runtime process.</summary>
        public static void SetTorlerenProcessString(string components)
        {
            File.WriteAllText(Path.Combine(Folder, "process-" + Process.GetCurrentProcess().Id), components);
        }

        /// <summary>A named string a running project publishes, or null.</summary>
        public static string GetGlobalObjectString(string name)
        {
            string file = Path.Combine(Folder, "global-" + name);
            return File.Exists(file) ? ReadFile(file) : null;
        }

        public static BuildType GetBuildType()
        {
#if DEBUG
            return BuildType.Test;
#else
            return BuildType.Release;
#endif
        }

        public static string GetBuildLabel()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return string.Format("{0} {1}", GetBuildType(), assembly.GetName().Version);
        }

        private static bool IsOwnWindow(long handle)
        {
            lock (OwnWindows)
                return OwnWindows.Contains(handle);
        }

        private static string TitleFile(string windowName)
        {
            return Path.Combine(Folder, "title-" + windowName);
        }

        private static string WindowFile(IntPtr hWnd)
        {
            return Path.Combine(Folder, "window-" + hWnd.ToInt64());
        }

        private static int PortOf(IntPtr hWnd)
        {
            int port;
            string file = WindowFile(hWnd);
            return File.Exists(file) && int.TryParse(ReadFile(file), out port) ? port : 0;
        }

        private static string ReadFile(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        private sealed class Endpoint : IDisposable
        {
            private readonly IntPtr _hWnd;
            private readonly string _windowName;
            private readonly WindowProcedure _procedure;
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

            public Endpoint(IntPtr hWnd, string windowName, WindowProcedure procedure)
            {
                _hWnd = hWnd;
                _windowName = windowName;
                _procedure = procedure;
                _listener.Start();
                lock (OwnWindows)
                    OwnWindows.Add(hWnd.ToInt64());
                File.WriteAllText(WindowFile(hWnd), ((IPEndPoint)_listener.LocalEndpoint).Port.ToString());
                if (!string.IsNullOrEmpty(windowName))
                    File.WriteAllText(TitleFile(windowName), hWnd.ToInt64().ToString());
                new Thread(Listen) { IsBackground = true, Name = "Window " + hWnd }.Start();
            }

            public void Dispose()
            {
                _listener.Stop();
                lock (OwnWindows)
                    OwnWindows.Remove(_hWnd.ToInt64());
                File.Delete(WindowFile(_hWnd));
                if (!string.IsNullOrEmpty(_windowName) && FindWindow(null, _windowName) == _hWnd)
                    File.Delete(TitleFile(_windowName));
            }

            private void Listen()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                        return;
                    }

                    ThreadPool.QueueUserWorkItem(_ => Answer(client));
                }
            }

            private void Answer(TcpClient client)
            {
                using (client)
                {
                    try
                    {
                        var reader = new BinaryReader(client.GetStream());
                        int msg = reader.ReadInt32();
                        var wParam = new IntPtr(reader.ReadInt64());
                        long lParam = reader.ReadInt64();
                        byte[] data = reader.ReadBytes(reader.ReadInt32());
                        IntPtr result;
                        if (msg == WM_COPYDATA)
                        {
                            var copyData = new WindowMessageCommunication.CopyDataStruct { dwData = (int)lParam, cbData = data.Length, lpData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
                            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WindowMessageCommunication.CopyDataStruct)));
                            try
                            {
                                Marshal.Copy(data, 0, copyData.lpData, data.Length);
                                Marshal.StructureToPtr(copyData, pointer, false);
                                result = _procedure(msg, wParam, pointer);
                            }
                            finally
                            {
                                Marshal.FreeHGlobal(copyData.lpData);
                                Marshal.FreeHGlobal(pointer);
                            }
                        }
                        else
                        {
                            result = _procedure(msg, wParam, new IntPtr(lParam));
                        }

                        var writer = new BinaryWriter(client.GetStream());
                        writer.Write(result.ToInt64());
                        writer.Flush();
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
