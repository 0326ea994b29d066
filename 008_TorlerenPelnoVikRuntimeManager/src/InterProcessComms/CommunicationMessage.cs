using System;

namespace Torleren.PelnoVik.InterProcessComms
{
    /// <summary>
    /// The messages between the runtime manager and the runtime processes. A message a process
    /// sends (Ct*) carries the same value as the name the manager's process status reacts to.
    /// </summary>
    public enum CommunicationMessageTypeEnum
    {
        None = 0,

        // Process state, as the process status reads it.
        Starting,
        Running,
        Stopping,
        Reload,
        ReloadComplete,
        DumpKernelComplete,
        Progress,
        GetTorlerenState,
        Message,
        ExceptionMessage,
        Gas,
        Exception,
        NoException,
        ProcessEnd,
        RestartTorlerenProcess,

        // Requests of the manager to a process; a process sends Shutdown to stop the manager.
        Shutdown,
        Icon,
        DumpKernel,
        ReloadRDB,
        CtRuntimeManagerStart,

        // A process's own window messages.
        CtHeartBeat,
        VerboseDebug,
        VerboseCtPlcDebug,
        CtStarting = Starting,
        CtStarted = Running,
        CtStopping = Stopping,
        CtStop = Shutdown,
        CtRestartProcess = RestartTorlerenProcess,
        CtRDBReloading = Reload,
        CtRDBReloaded = ReloadComplete,
        CtDumpKernelAck = DumpKernelComplete,
        CtException = Exception,
        CtExceptionComplete = NoException,
        VerboseText = Progress,
        VerboseGas = Gas,
        VerboseApp = Message,

        // The arguments of a second launch, handed to the first instance.
        Build,
        CtMultipleInstanceRun = Build
    }

    /// <summary>
    /// How a process is asked to stop.
    /// </summary>
    public enum StopTypeEnum
    {
        Normal = 0,

        /// <summary>Stop without writing the permanent database.</summary>
        NoPermanentDB = 1
    }

    public class CommunicationMessage
    {
        public CommunicationMessage()
        {
        }

        public CommunicationMessage(object id, int processId, CommunicationMessageTypeEnum msgType)
            : this(id, processId, msgType, 0, String.Empty)
        {
        }

        public CommunicationMessage(object id, int processId, CommunicationMessageTypeEnum msgType, int intField)
            : this(id, processId, msgType, intField, String.Empty)
        {
        }

        public CommunicationMessage(object id, int processId, CommunicationMessageTypeEnum msgType, int intField, string stringField)
        {
            ID = id;
            ProcessID = processId;
            MsgType = msgType;
            IntField = intField;
            StringField = stringField;
        }

        /// <summary>The process the message is about (the manager's own object for it).</summary>
        public object ID { get; set; }

        public int ProcessID { get; set; }

        public CommunicationMessageTypeEnum MsgType { get; set; }

        public int IntField { get; set; }

        public string StringField { get; set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(CommunicationMessage message)
        {
            Message = message;
        }

        public CommunicationMessage Message { get; private set; }
    }

    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);

    public interface ICommunication
    {
        event MessageReceivedEventHandler MessageReceived;

        bool SendMessage(CommunicationMessage message);

        void ClearMessageReceived();

        void ShutDown();
    }
}
