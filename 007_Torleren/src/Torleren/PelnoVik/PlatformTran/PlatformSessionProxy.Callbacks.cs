using Torleren.PelnoVik.User;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace Torleren.PelnoVik.PlatformTran
{
    public unsafe partial class PlatformSessionProxy
    {
        /// <summary>
        /// The native receiver of tran messages, called with the tran handle, the message type, its
        /// bytes and their count, and the handle of the user it came on behalf of (-1 for none).
        /// </summary>
        protected delegate* unmanaged[Cdecl]<short, short, byte*, int, short, void> _msgRecFunc;
        /// <summary>
        /// The native function told, with the tran handle, that the session's outgoing messages
        /// have reached its high water mark.
        /// </summary>
        protected delegate* unmanaged[Cdecl]<short, void> _highWaterMarkFn;
        /// <summary>
        /// The native function told, with the tran handle, that the session's outgoing messages
        /// have fallen back to its low water mark.
        /// </summary>
        protected delegate* unmanaged[Cdecl]<short, void> _lowWaterMarkFn;

        /// <summary>
        /// Hands a received tran message to the native receiver. The bytes are pinned only for the
        /// call, so the receiver must copy what it keeps. Other messages, and any message while no
        /// receiver is set, are dropped.
        /// </summary>
        protected virtual void HandleTranMessage(SessionProxy sender, IMessage message, IUser user, ITask originatingTask)
        {
            PlatformMessages.TranEncapsulationMessage tranMessage = message as PlatformMessages.TranEncapsulationMessage;
            if (_msgRecFunc == null || tranMessage == null)
                return;

            TorlerenUser torlerenUser = user as TorlerenUser;
            short hUser = (torlerenUser != null) ? torlerenUser.UserHandle : (short)-1;
            int length = (tranMessage.Data != null) ? tranMessage.Data.Length : 0;
            fixed (byte* data = tranMessage.Data)
            {
                _msgRecFunc(_hTran, tranMessage.Type, data, length, hUser);
            }
        }

        private void HandleHighWaterMarkReachedEvent(SessionProxy sessionProxy)
        {
            if (_highWaterMarkFn != null)
                _highWaterMarkFn(_hTran);
        }

        private void HandleLowWaterMarkReachedEvent(SessionProxy sessionProxy)
        {
            if (_lowWaterMarkFn != null)
                _lowWaterMarkFn(_hTran);
        }
    }
}
