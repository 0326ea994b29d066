// Stand-in for a runtime process that the runtime manager (008) starts: Torleren32.exe and, under
// the name SE.SCADA.OPC.DaServer.Host.exe, the OPC DA server host. It runs no runtime. It
// reports the components of its /R[...] argument, announces itself to the manager's window
// (starting, progress, started), sends a heartbeat every few seconds, and obeys the manager's
// messages: shutdown, show kernel, dump kernel, reload. It stops sending heartbeats while the
// file hang-<pid> exists in the message folder (InterOpUtil.Folder), so that the manager sees it
// hang.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Torleren.PelnoVik.InterProcessComms;

namespace Torleren.Stubs.RuntimeProcess
{
    public static class Program
    {
        private const string ManagerWindow = "PelnoVikRuntimeManagerHiddenWindow";
        private const int HeartBeatMilliseconds = 5000;

        private static readonly int ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
        private static readonly IntPtr Window = new IntPtr(-ProcessId);
        private static readonly ManualResetEvent Stopped = new ManualResetEvent(false);
        private static string _components;

        public static int Main(string[] args)
        {
            Match match = Regex.Match(string.Join(" ", args), @"/R\[([^\]]*)\]");
            _components = match.Success ? match.Groups[1].Value : string.Empty;
            Log("started with " + string.Join(" ", args));
            InterOpUtil.SetTorlerenProcessString(_components);
            using (InterOpUtil.RegisterWindow(Window, string.Empty, Receive))
            {
                Announce();
                string hangFile = Path.Combine(InterOpUtil.Folder, "hang-" + ProcessId);
                while (!Stopped.WaitOne(HeartBeatMilliseconds))
                {
                    if (!File.Exists(hangFile))
                        Send(CommunicationMessageTypeEnum.CtHeartBeat, 0);
                }
            }

            File.Delete(Path.Combine(InterOpUtil.Folder, "process-" + ProcessId));
            Log("stopped");
            return 0;
        }

        private static void Announce()
        {
            Send(CommunicationMessageTypeEnum.CtStarting, Window.ToInt64());
            for (int gas = 0; gas <= 100; gas += 50)
            {
                SendVerbose(WindowMessageCommunication.VerboseTypeEnum.WmApp, 0, "Loading " + _components);
                SendVerbose(WindowMessageCommunication.VerboseTypeEnum.WmGas, gas, string.Empty);
                Thread.Sleep(300);
            }

            SendVerbose(WindowMessageCommunication.VerboseTypeEnum.WmText, 0, string.Empty);
            Send(CommunicationMessageTypeEnum.CtStarted, Window.ToInt64());
        }

        /// <summary>
        /// Answers each message of the manager at once and does the work on a thread of its own, so
        /// that the manager never waits on this process.
        /// </summary>
        private static IntPtr Receive(int msg, IntPtr wParam, IntPtr lParam)
        {
            foreach (CommunicationMessageTypeEnum type in Enum.GetValues(typeof(CommunicationMessageTypeEnum)))
            {
                if (WindowMessageCommunication.MessageId(type) == msg)
                {
                    int argument = lParam.ToInt32();
                    ThreadPool.QueueUserWorkItem(_ => Obey(type, argument));
                    return WindowMessageCommunication.msgProcessed;
                }
            }

            return WindowMessageCommunication.msgNotProcessed;
        }

        private static void Obey(CommunicationMessageTypeEnum type, int argument)
        {
            Log("received " + type + " " + argument);
            switch (type)
            {
                case CommunicationMessageTypeEnum.Shutdown:
                    Send(CommunicationMessageTypeEnum.CtStopping, 0);
                    Stopped.Set();
                    break;
                case CommunicationMessageTypeEnum.Icon:
                    SendVerbose(WindowMessageCommunication.VerboseTypeEnum.WmApp, 0, "Kernel window shown");
                    break;
                case CommunicationMessageTypeEnum.DumpKernel:
                    string dump = Path.Combine(InterOpUtil.Folder, "kernel-" + ProcessId + ".dmp");
                    File.WriteAllText(dump, DateTime.Now + " " + _components + Environment.NewLine);
                    Send(CommunicationMessageTypeEnum.CtDumpKernelAck, 0);
                    break;
                case CommunicationMessageTypeEnum.ReloadRDB:
                    Send(CommunicationMessageTypeEnum.CtRDBReloading, 0);
                    Thread.Sleep(500);
                    Send(CommunicationMessageTypeEnum.CtRDBReloaded, 0);
                    break;
                case CommunicationMessageTypeEnum.CtRuntimeManagerStart:
                    Send(CommunicationMessageTypeEnum.CtStarted, Window.ToInt64());
                    break;
            }
        }

        private static void Send(CommunicationMessageTypeEnum type, long lParam)
        {
            IntPtr manager = InterOpUtil.FindWindow(null, ManagerWindow);
            if (manager != IntPtr.Zero)
                InterOpUtil.SendMessage(manager, WindowMessageCommunication.MessageId(type), new IntPtr(ProcessId), new IntPtr(lParam));
        }

        private static void SendVerbose(WindowMessageCommunication.VerboseTypeEnum type, int gas, string text)
        {
            IntPtr manager = InterOpUtil.FindWindow(null, ManagerWindow);
            if (manager == IntPtr.Zero)
                return;
            var info = new WindowMessageCommunication.VerboseInfo { nType = type, nGas = gas, sMsg = new byte[1024] };
            Encoding.Default.GetBytes(text, 0, Math.Min(text.Length, 1023), info.sMsg, 0);
            IntPtr data = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            IntPtr copyData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WindowMessageCommunication.CopyDataStruct)));
            try
            {
                Marshal.StructureToPtr(info, data, false);
                Marshal.StructureToPtr(new WindowMessageCommunication.CopyDataStruct { dwData = ProcessId, cbData = Marshal.SizeOf(info), lpData = data }, copyData, false);
                InterOpUtil.SendMessage(manager, WindowMessageCommunication.WM_COPYDATA, Window, copyData);
            }
            finally
            {
                Marshal.FreeHGlobal(copyData);
                Marshal.FreeHGlobal(data);
            }
        }

        private static void Log(string text)
        {
            Console.WriteLine("{0:HH:mm:ss} {1} [{2}] {3}", DateTime.Now, ProcessId, _components, text);
        }
    }
}
