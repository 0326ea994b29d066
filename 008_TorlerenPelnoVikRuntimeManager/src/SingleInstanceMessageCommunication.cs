/*
 * Lets a later copy of the runtime manager pass build text to the first copy through Windows
 * WM_COPYDATA messages. The first instance gives its window a fixed title, and a later instance
 * looks that title up and registers the handle as channel -1. On sending, SendMessage encodes the
 * text into the 1024-byte field of a VerboseInfo structure, and SendVerboseMessage copies it into
 * unmanaged memory for the send. On receiving, WndProc unpacks the structure and raises the
 * message-received event with a Build message.
 */
using System;
using Torleren.PelnoVik.InterProcessComms;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class SingleInstanceMessageCommunication : WindowMessageCommunication
    {
        /// <summary>
        /// Only the first instance passes the shared title to the base; a later instance passes an
        /// empty string and acts as a sender.
        /// </summary>
        public SingleInstanceMessageCommunication(bool firstInstance) : base(firstInstance ? "PelnoVikRuntimeManagerSingleInstanceHiddenWindow" : String.Empty)
        {
            if (!firstInstance)
            {
                // The title here must match the one given to the base in the first instance, or
                // the lookup fails.
                IntPtr hWnd = InterOpUtil.FindWindow(null, "PelnoVikRuntimeManagerSingleInstanceHiddenWindow");
                if (hWnd != IntPtr.Zero)
                {
                    // If no window is found, no channel is added, so SendMessage has no channel -1
                    // to look up.
                    addChannel(-1, hWnd);
                }
            }
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref Message m)
        {
            bool msgIntercepted = false;
            if (m.Msg == WindowMessageCommunication.WM_COPYDATA)
            {
                // Stays true unless the data is too short or its type is not recognised.
                bool messageProcessed = true;                
                WindowMessageCommunication.CopyDataStruct copyData = (WindowMessageCommunication.CopyDataStruct)m.GetLParam(typeof(WindowMessageCommunication.CopyDataStruct));
                CommunicationMessage comMessage = new CommunicationMessage();
                // These defaults go out with the event because the wire format carries no ID or
                // process ID.
                comMessage.ID = "";
                comMessage.ProcessID = -1;
                comMessage.StringField = String.Empty;
                // The size check keeps PtrToStructure from reading past the sender's buffer.
                if (copyData.lpData == IntPtr.Zero || copyData.cbData < Marshal.SizeOf(typeof(WindowMessageCommunication.VerboseInfo)))
                {
                    messageProcessed = false;
                }
                else
                {
                    WindowMessageCommunication.VerboseInfo verboseInfo = (WindowMessageCommunication.VerboseInfo)Marshal.PtrToStructure(copyData.lpData, typeof(WindowMessageCommunication.VerboseInfo));
                    switch (verboseInfo.nType)
                    {
                        case WindowMessageCommunication.VerboseTypeEnum.mmfGeneratedBuild:
                            {
                                comMessage.MsgType = CommunicationMessageTypeEnum.Build;
                                // The sender pads with zero bytes, so the decoded string keeps any
                                // trailing NUL characters.
                                comMessage.StringField = System.Text.Encoding.Default.GetString(verboseInfo.sMsg);
                                break;
                            }
                        default :
                            {
                                messageProcessed = false;
                                break;
                            }
                    }
                }
                if (messageProcessed)
                {
                    this.OnMessageReceived(new MessageReceivedEventArgs(comMessage));
                    m.Result = WindowMessageCommunication.msgProcessed;
                }
                else
                {
                    m.Result = WindowMessageCommunication.msgNotProcessed;
                }
                // Every WM_COPYDATA is answered here, handled or not, and is never passed on to
                // the base.
                msgIntercepted = true;
            }
            if (!msgIntercepted)
            {
                base.WndProc(ref m);
            }
        }

        bool SendVerboseMessage(IntPtr hWnd, WindowMessageCommunication.VerboseInfo verboseInfo)
        {
            //Create the parameter
            WindowMessageCommunication.CopyDataStruct copyData = new WindowMessageCommunication.CopyDataStruct();
            // The receiving WndProc ignores dwData and switches on nType inside the payload.
            copyData.dwData = -1;
            copyData.cbData = Marshal.SizeOf(verboseInfo);
            // Two unmanaged blocks are needed because lParam must point at the CopyDataStruct,
            // which in turn points at the payload.
            IntPtr pMsg = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WindowMessageCommunication.VerboseInfo)));
            try
            {
                Marshal.StructureToPtr(verboseInfo, pMsg, false);
                copyData.lpData = pMsg;
                IntPtr pcdata = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WindowMessageCommunication.CopyDataStruct)));
                try
                {
                    Marshal.StructureToPtr(copyData, pcdata, false);
                    // Both blocks are freed as soon as this call returns, in reverse order of
                    // allocation, by the two finally blocks.
                    return InterOpUtil.SendMessage(hWnd, WindowMessageCommunication.WM_COPYDATA, this.Handle, pcdata);
                }
                finally
                {
                    Marshal.FreeHGlobal(pcdata);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(copyData.lpData);
            }
        }

        /// <summary>
        /// Only process ID -1, the channel a later instance registers in its constructor, is
        /// handled.
        /// </summary>
        public override bool SendMessage(CommunicationMessage comMsg)
        {
            int ID = comMsg.ProcessID;
            switch (ID)
            {
                case -1:
                    {
                        IntPtr hWnd = (IntPtr)this.channels[ID];
                        switch (comMsg.MsgType)
                        {
                            case CommunicationMessageTypeEnum.Build:
                                {
                                    //Setup the verbose info
                                    WindowMessageCommunication.VerboseInfo verboseInfo = new WindowMessageCommunication.VerboseInfo();
                                    verboseInfo.nType = WindowMessageCommunication.VerboseTypeEnum.mmfGeneratedBuild;
                                    verboseInfo.nGas = 0;
                                    // A new array starts zeroed, so bytes after the encoded text
                                    // stay zero.
                                    verboseInfo.sMsg = new byte[1024];
                                    // The count is in characters, not bytes. With a multi-byte
                                    // Default code page, it is reduced until the encoded bytes fit
                                    // the 1024-byte buffer.
                                    int iMinLength = Math.Min(comMsg.StringField.Length, 1024);
                                    // Example: if each character took two bytes, a 1024-character
                                    // string would step down to 512 characters before the copy.
                                    while (System.Text.Encoding.Default.GetByteCount(comMsg.StringField.Substring(0, iMinLength)) > 1024)
                                    {
                                        iMinLength--;
                                    }
                                    System.Text.Encoding.Default.GetBytes(comMsg.StringField, 0, iMinLength, verboseInfo.sMsg, 0);
                                    return SendVerboseMessage(hWnd, verboseInfo);
                                }
                            // Only Build messages have a wire form, so any other type is rejected.
                            default :
                                {
                                    throw new System.ArgumentOutOfRangeException("comMsg.MsgType");
                                }
                        }
                    }
                // Any process ID other than -1 throws.
                default:
                    {
                        throw new System.ArgumentOutOfRangeException("comMsg.ID");
                    }
            }
        }
    }
}
