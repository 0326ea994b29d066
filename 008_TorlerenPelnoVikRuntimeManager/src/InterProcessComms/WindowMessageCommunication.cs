using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Torleren.PelnoVik.InterProcessComms
{
    /// <summary>
    /// A hidden window that exchanges messages with the runtime processes. Messages from other
    /// processes reach WndProc on the thread that created the window; each process's window is a
    /// channel, keyed by its process ID.
    /// </summary>
    public class WindowMessageCommunication : NativeWindow, ICommunication
    {
        public const int WM_COPYDATA = 0x004A;
        public const int wmCopyData = WM_COPYDATA;

        public static readonly IntPtr msgProcessed = new IntPtr(1);
        public static readonly IntPtr msgNotProcessed = IntPtr.Zero;
        public static readonly IntPtr msgProcessedError = new IntPtr(-1);

        public static readonly int wmCtStarting = MessageId(CommunicationMessageTypeEnum.CtStarting);
        public static readonly int wmCtStarted = MessageId(CommunicationMessageTypeEnum.CtStarted);
        public static readonly int wmCtHeartBeat = MessageId(CommunicationMessageTypeEnum.CtHeartBeat);
        public static readonly int wmCtStopping = MessageId(CommunicationMessageTypeEnum.CtStopping);
        public static readonly int wmCtStop = MessageId(CommunicationMessageTypeEnum.CtStop);
        public static readonly int wmCtRestartProcess = MessageId(CommunicationMessageTypeEnum.CtRestartProcess);
        public static readonly int wmCtRDBReloading = MessageId(CommunicationMessageTypeEnum.CtRDBReloading);
        public static readonly int wmCtRDBReloaded = MessageId(CommunicationMessageTypeEnum.CtRDBReloaded);
        public static readonly int wmCtDumpKernelAck = MessageId(CommunicationMessageTypeEnum.CtDumpKernelAck);
        public static readonly int wmCtException = MessageId(CommunicationMessageTypeEnum.CtException);
        public static readonly int wmCtExceptionCompleted = MessageId(CommunicationMessageTypeEnum.CtExceptionComplete);

        protected readonly Dictionary<int, IntPtr> channels = new Dictionary<int, IntPtr>();

        private readonly SynchronizationContext _context;
        private readonly IDisposable _endpoint;

        public enum VerboseTypeEnum
        {
            WmText = 0,
            WmGas = 1,
            WmApp = 2,
            WmDebug = 3,
            WmCtPlcDebug = 4,
            mmfGeneratedBuild = 5
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public int dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct VerboseInfo
        {
            public VerboseTypeEnum nType;
            public int nGas;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] sMsg;
        }

        public WindowMessageCommunication(string windowName)
        {
            CreateHandle(new CreateParams { Caption = windowName });
            _context = SynchronizationContext.Current;
            _endpoint = InterOpUtil.RegisterWindow(Handle, windowName, Receive);
        }

        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// The window message a message type travels as.
        /// </summary>
        public static int MessageId(CommunicationMessageTypeEnum type)
        {
            return InterOpUtil.RegisterWindowMessage("WM_CT_" + (int)type);
        }

        /// <summary>
        /// Sends the message to the window of its process (ProcessID 0: to every window), with
        /// IntField as lParam. Throws when the process has no channel.
        /// </summary>
        public virtual bool SendMessage(CommunicationMessage message)
        {
            IntPtr hWnd;
            if (message.ProcessID == 0)
                hWnd = InterOpUtil.HWND_BROADCAST;
            else if (!channels.TryGetValue(message.ProcessID, out hWnd))
                throw new InvalidOperationException("No channel to process " + message.ProcessID);
            return InterOpUtil.SendMessage(hWnd, MessageId(message.MsgType), Handle, new IntPtr(message.IntField));
        }

        public void ClearMessageReceived()
        {
            MessageReceived = null;
        }

        /// <summary>
        /// Closes the window to other processes. The handle is released rather than destroyed (Mono
        /// cannot destroy a window that belongs to no control); it ends with the process.
        /// </summary>
        public void ShutDown()
        {
            _endpoint.Dispose();
            ReleaseHandle();
        }

        protected void addChannel(int processId, IntPtr channelHandle)
        {
            channels[processId] = channelHandle;
        }

        protected virtual void OnMessageReceived(MessageReceivedEventArgs e)
        {
            MessageReceivedEventHandler handler = MessageReceived;
            if (handler != null)
                handler(this, e);
        }

        private IntPtr Receive(int msg, IntPtr wParam, IntPtr lParam)
        {
            IntPtr result = msgNotProcessed;
            SendOrPostCallback dispatch = state =>
            {
                Message m = Message.Create(Handle, msg, wParam, lParam);
                WndProc(ref m);
                result = m.Result;
            };
            if (_context != null)
                _context.Send(dispatch, null);
            else
                dispatch(null);
            return result;
        }
    }
}
