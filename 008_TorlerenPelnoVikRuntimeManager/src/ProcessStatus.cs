/*
 * Holds the observed state, status message and progress gauge (gas) of one managed process. It
 * also works out from its state changes whether the process exited normally, by an exception,
 * abnormally, or by a SysAbort shutdown. instanceMessageReceived turns the process's messages into
 * updates of state, message and gas. It does this either through the public setters, which apply
 * the exit checks and their side resets, or through multipleUpdate, which writes the fields
 * directly. The keepMessage flag pins an important message, such as exception text or an unknown
 * reload result, so that routine progress, message and gas traffic does not overwrite it until a
 * reload, dump or shutdown message releases it. All writes take stateLock, and the change events
 * are raised while it is held.
 */
using System;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeManager.Resources;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class ProcessStatus
    {
        /// <summary>
        /// This guards writes to state, message, gas and the exit flags; the getters read without
        /// it.
        /// </summary>
        object stateLock = new object();
        InstanceStateEnum state;
        string message = String.Empty;
        bool abnormalExit = false;
        bool exceptionExit = false;
        bool sysAbortExit = false;
        int gas = 0;
        bool keepMessage = false;
        public event EventHandler StateChanged;
        public event EventHandler MessageChanged;
        public event EventHandler GasChanged;

        public ProcessStatus(ITorlerenProcess proc)
            : this()
        {
            // From construction on, every instance message from proc goes to
            // instanceMessageReceived.
            proc.InstanceMessageReceived += new MessageReceivedEventHandler(instanceMessageReceived);
        }

        private ProcessStatus()
        {
            this.gas = 0;
            state = InstanceStateEnum.Stopped;
        }

        public InstanceStateEnum State
        {
            get { return this.state; }
            set
            {
                lock (stateLock)
                {
                    // Setting the state it already has does nothing, so the flags, gas, message
                    // and events are all left as they are.
                    if (this.state != value)
                    {
                        // Record the previous state
                        InstanceStateEnum newState = value;
                        InstanceStateEnum oldState = this.state;

                        // The exit type is worked out only on entering Stopped. Running followed
                        // by Stopped, with no Stopping message first, gives abnormalExit;
                        // Exception followed by Stopped gives exceptionExit; Stopping or Hanging
                        // followed by Stopped sets neither flag.
                        if (newState == InstanceStateEnum.Stopped)
                        {
                            // After a SysAbort shutdown message the old state is not examined, so
                            // no crash flag is added.
                            if (!sysAbortExit)
                            {
                                switch (oldState)
                                {
                                    case InstanceStateEnum.Exception:
                                        // this is an indication of a crash, exception dump is inferred
                                        exceptionExit = true;
                                        break;
                                    case InstanceStateEnum.Stopping:
                                    case InstanceStateEnum.Hanging:
                                        // these are explicit, known stops invoked by Runtime Manager
                                        break;
                                    default:
                                        // anything else indicates a crash since shutdown should have provided
                                        // Stopping or SysAbort state as an exit condition.
                                        abnormalExit = true;
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Any move to a state other than Stopped begins a new run, with all
                            // three exit flags cleared.
                            this.exceptionExit = false;
                            this.abnormalExit = false;
                            this.sysAbortExit = false;
                        }

                        // Change state
                        this.state = value;

                        // Reset the gas
                        this.gas = 0;

                        // Raise the StateChanged event
                        onStateChanged(EventArgs.Empty);

                        // Clear the message unless it is to be kept
                        if (!keepMessage)
                        {
                            message = String.Empty;

                            // Raise the MessageChanged event
                            onMessageChanged(EventArgs.Empty);
                        }
                    }
                }
            }
        }

        public bool AbnormalExit
        {
            get { return abnormalExit; }
        }

        public bool ExceptionExit
        {
            get { return exceptionExit; }
        }

        public bool SysAbortExit
        {
            get { return sysAbortExit; }
        }

        public string Message
        {
            get { return this.message; }
            set
            {
                lock (stateLock)
                {
                    // The strings are compared by value, so assigning equal text raises no event
                    // and leaves gas as it is.
                    if (this.message != value)
                    {
                        this.message = value;

                        // Reset the gas
                        this.gas = 0;

                        // Raise the MessageChanged event
                        onMessageChanged(EventArgs.Empty);
                    }
                }
            }
        }

        public int Gas
        {
            get { return this.gas; }
            set
            {
                // The value is clamped to 0..100 before the comparison: 150 becomes 100 and -5
                // becomes 0, and GasChanged fires only if the clamped value differs from the
                // stored one.
                int gas = (value < 0) ? 0 : value;
                gas = (gas > 100) ? 100 : gas;

                lock (stateLock)
                {
                    if (this.gas != gas)
                    {
                        this.gas = gas;
                        onGasChanged(EventArgs.Empty);
                    }
                }
            }
        }

        public override string ToString()
        {
            // For example, a running process with no message gives "State(Running, , 0)".
            return "State(" + this.state + ", " + this.message + ", " + this.gas + ")";
        }

        private void instanceMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // "Handled" messages in the form of { Starting, Running, Stopping, Reload, ReloadComplete, Progress, Message, etc. }
            switch (e.Message.MsgType)
            {
                case CommunicationMessageTypeEnum.Starting:
                    // multipleUpdate writes the fields directly and skips the State setter, but
                    // clears the exit flags on a change to a state other than Stopped, as the setter does.
                    multipleUpdate(InstanceStateEnum.Starting, String.Empty, 0);
                    break;

                case CommunicationMessageTypeEnum.Running:
                    multipleUpdate(InstanceStateEnum.Running, String.Empty, 0);
                    break;

                case CommunicationMessageTypeEnum.Stopping:
                    State = InstanceStateEnum.Stopping;
                    break;

                case CommunicationMessageTypeEnum.Reload:
                    // Reload, ReloadComplete and DumpKernelComplete are ignored while the process
                    // is in Exception, so the exception state and its message outlast them.
                    if (this.State != InstanceStateEnum.Exception)
                    {
                        multipleUpdate(InstanceStateEnum.Reloading, String.Empty, 0);
                        keepMessage = false;
                    }
                    break;

                case CommunicationMessageTypeEnum.ReloadComplete:
                    if (State != InstanceStateEnum.Exception)
                    {
                        // Busy, failed and disabled leave keepMessage as it was. Only success
                        // clears it and an unknown code sets it, so the message that shows the
                        // unknown code stays visible.
                        switch (e.Message.IntField)
                        {
                            case 0: // CTAPI_RELOAD_OK
                                multipleUpdate(InstanceStateEnum.Running,
                                    String.Format(UIResources.strRDBReloadComplete, DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString()), 0);
                                keepMessage = false;
                                break;
                            case 1: // CTAPI_RELOAD_BUSY
                                multipleUpdate(InstanceStateEnum.Running, UIResources.strRDBReloadBusy, 0);
                                break;
                            case 2: // CTAPI_RELOAD_FAILED
                                multipleUpdate(InstanceStateEnum.Running, UIResources.strRDBReloadFailure, 0);
                                break;
                            case 3: // CTAPI_RELOAD_DISABLED
                                multipleUpdate(InstanceStateEnum.Running, UIResources.strRDBReloadDisabled, 0);
                                break;
                            default: // Unknown
                                multipleUpdate(InstanceStateEnum.Running, String.Format(UIResources.strRDBReloadUnknownError, e.Message.IntField), 0);
                                keepMessage = true;
                                break;
                        }
                    }
                    break;

                case CommunicationMessageTypeEnum.DumpKernelComplete:
                    if (State != InstanceStateEnum.Exception)
                    {
                        // Zero selects the completion text; any other value is put into the
                        // failure text as its code.
                        if (e.Message.IntField == 0)
                            multipleUpdate(InstanceStateEnum.Running, String.Format(UIResources.strDumpKernelComplete, DateTime.Now.ToLongTimeString()), 0);
                        else
                            multipleUpdate(InstanceStateEnum.Running, String.Format(UIResources.strDumpKernelFailure, DateTime.Now.ToLongTimeString(), e.Message.IntField.ToString()), 0);

                        keepMessage = false;
                    }
                    break;

                case CommunicationMessageTypeEnum.Progress:
                case CommunicationMessageTypeEnum.GetTorlerenState:

                    // The state is kept, but the message and gas are cleared to zero, unless a
                    // pinned message is showing.
                    if (!keepMessage)
                    {
                        multipleUpdate(this.state, String.Empty, 0);
                    }
                    break;

                case CommunicationMessageTypeEnum.Message:
                    if (!keepMessage)
                        Message = e.Message.StringField;
                    break;

                case CommunicationMessageTypeEnum.ExceptionMessage:
                    // This always overwrites the message, even a pinned one, and then pins the new
                    // text.
                    Message = e.Message.StringField;
                    keepMessage = true;
                    break;

                case CommunicationMessageTypeEnum.Gas:
                    if (!keepMessage)
                        Gas = e.Message.IntField;
                    break;

                case CommunicationMessageTypeEnum.Exception:
                    // This goes through the setter, so a later move to Stopped records
                    // exceptionExit.
                    State = InstanceStateEnum.Exception;
                    break;

                case CommunicationMessageTypeEnum.NoException:
                    // Coming from Exception, this records exceptionExit; coming from Running, it
                    // records abnormalExit.
                    State = InstanceStateEnum.Stopped;
                    break;
            }

            // Track ShutdownMode in order to determine wether the process exited due to 
            // a normal shutdown request or by some other means.
            if (e.Message.MsgType == CommunicationMessageTypeEnum.Shutdown)
            {
                // IntField carries the shutdown mode as a RuntimeManager.ShutdownModes value.
                RuntimeManager.ShutdownModes shutdownMode = (RuntimeManager.ShutdownModes)e.Message.IntField;
                if (shutdownMode == RuntimeManager.ShutdownModes.SysAbort)
                {
                    // This is set before the state change, so the setter skips the crash checks. A
                    // shutdown that is not SysAbort, coming from Running with no Stopping message
                    // first, still counts as abnormal.
                    sysAbortExit = true;
                }

                State = InstanceStateEnum.Stopped;
                keepMessage = false;
            }
        }

        /// <summary>
        /// Applies up to three changes under one lock and raises an event only for each field that
        /// actually changes. Unlike the setters, it never works out the exit type, never checks
        /// keepMessage and never clears the message because the state changed.
        /// </summary>
        private void multipleUpdate(InstanceStateEnum state, string message, int gas)
        {
            lock (stateLock)
            {
                if (this.state != state)
                {
                    // A move into Stopped here leaves the existing exit flags unchanged and sets
                    // none of them.
                    if (state != InstanceStateEnum.Stopped)
                    {
                        this.exceptionExit = false;
                        this.abnormalExit = false;
                        this.sysAbortExit = false;
                    }

                    this.state = state;

                    // Raise the StateChanged event
                    onStateChanged(EventArgs.Empty);
                }

                if (this.message != message)
                {
                    this.message = message;

                    // Raise the MessageChanged event
                    onMessageChanged(EventArgs.Empty);
                }

                if (this.gas != gas)
                {
                    this.gas = gas;

                    // Raise the GasChanged event
                    onGasChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Handlers run on the calling thread while stateLock is held.
        /// </summary>
        private void onStateChanged(EventArgs e)
        {
            if (StateChanged != null)
                StateChanged(this, e);
        }

        private void onMessageChanged(EventArgs e)
        {
            if (MessageChanged != null)
                MessageChanged(this, e);
        }

        private void onGasChanged(EventArgs e)
        {
            if (GasChanged != null)
                GasChanged(this, e);
        }
    }
}
