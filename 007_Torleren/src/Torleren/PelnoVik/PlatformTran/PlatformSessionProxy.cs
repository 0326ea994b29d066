/*
 * Sends and receives typed messages whose payloads come from unmanaged memory and are carried
 * inside encapsulation messages, with a short handle attached to the proxy. SendTranMessage copies
 * the payload into a managed byte array through BuildSendTranMessage. It sends only while the
 * session is connected and returns 1 when sent and 0 otherwise. Attach registers HandleTranMessage
 * for incoming encapsulation messages and subscribes to the water-mark events before the base
 * attach runs. Detach removes them again before the base detach runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Torleren.Platform.Transport;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;


namespace Torleren.PelnoVik.PlatformTran
{
    public partial class PlatformSessionProxy : UserSessionProxy
    {
        /// <summary>
        /// TranHandle
        /// </summary>
        protected short _hTran;
        /// <summary>
        /// return TranHandle
        /// </summary>
        public short Tran { get { return _hTran; } internal set { _hTran = value; } }

        #region Construction and Destruction
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="taskQueue"></param>
        /// <param name="hTran"></param>
        public unsafe PlatformSessionProxy(ISession session, ITaskQueue taskQueue, short hTran)
            :
                base(session, taskQueue)
        {
            // The callbacks start null, and HandleTranMessage drops incoming messages while
            // _msgRecFunc stays null.
            _msgRecFunc             = null;
            _highWaterMarkFn        = null;
            _lowWaterMarkFn         = null;
            _hTran                  = hTran;
        }
        #endregion
        #region access Methods
        /// <summary>
        /// Returns a byte rather than a bool: 1 when the message was handed to Send and 0 when the
        /// session is not connected. This overload addresses the send to the given user.
        /// </summary>
        public unsafe byte SendTranMessage(short type, void* data, int length, IUser user)
        {
            byte ret;

            // When the session is not connected nothing is built and the data pointer is never
            // read, so the caller just sees 0.
            if (State != ConnectionState.Connected)
            {
                ret = 0;
            }
            else
            {
                Send(BuildSendTranMessage(type, data, length), user);
                ret = 1;
            }
            return ret;
        }

        public unsafe byte SendTranMessage(short type, void* data, int length)
        {
            byte ret;

            if (State != ConnectionState.Connected)
            {
                ret = 0;
            }
            else
            {
                Send(BuildSendTranMessage(type, data, length));
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// The result is marshalled as one byte. It is true only when the authentication level is
        /// at least Nt, and any lower level gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Authenticated()
        {
            int  retval = (AuthenticationLevel >= AuthenticationLevel.Nt) ? 1 : 0;
            return retval != 0;
        }
        #endregion

        #region Delegates
        public override void Attach()
        {
            // The same handler serves both plain and user-addressed encapsulation messages.
            RegisterReceivedMessageHandler(typeof(PlatformMessages.TranEncapsulationMessage), HandleTranMessage);
            RegisterReceivedUserMessageHandler(typeof(PlatformMessages.TranEncapsulationMessage), HandleTranMessage);
            HighWaterMark += HandleHighWaterMarkReachedEvent;
            LowWaterMark += HandleLowWaterMarkReachedEvent;

            // The handlers are registered before base.Attach, so they are already in place when
            // the base attach runs.
            base.Attach();
        }

        public override void Detach()
        {
            // Unsubscribes everything Attach added, and does so before base.Detach.
            HighWaterMark -= HandleHighWaterMarkReachedEvent;
            LowWaterMark -= HandleLowWaterMarkReachedEvent;
            UnregisterReceivedMessageHandler(typeof(PlatformMessages.TranEncapsulationMessage));
            UnregisterReceivedUserMessageHandler(typeof(PlatformMessages.TranEncapsulationMessage));

            base.Detach();
        }

        protected virtual unsafe void HandleTranMessage(SessionProxy sender, IMessage message, ITask originatingTask)
        {
            if (_msgRecFunc == null)
                return;

            // Forwards to a four-argument overload, passing null as the third argument.
            HandleTranMessage(sender, message, null, originatingTask);
        }
        #endregion

        #region Helper Methods
        private unsafe IMessage BuildSendTranMessage(short type, void* data, int length )
        {
            PlatformMessages.TranEncapsulationMessage pSendTranMsg = null;

            pSendTranMsg        = new PlatformMessages.TranEncapsulationMessage();
            pSendTranMsg.Type   = type;

            IMessage ret;
            // A length of zero or less sends no payload: Data is null, but Length still carries
            // the given value, so -1 stays -1.
            if (length > 0)
            {
                pSendTranMsg.Data   = new byte[length];
                IntPtr ptr          = new IntPtr( data );
                // Copies exactly length bytes from unmanaged memory, so data must point to at
                // least that many readable bytes; a length of 4 gives a 4-byte array.
                Marshal.Copy(ptr, pSendTranMsg.Data, 0, length);
            }
            else
            {
                pSendTranMsg.Data = null;
            }
            pSendTranMsg.Length = length;

            ret = pSendTranMsg;
            return ret;
        }
        #endregion
    }
}
