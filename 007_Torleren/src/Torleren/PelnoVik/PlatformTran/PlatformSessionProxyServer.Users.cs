using System;
using System.Diagnostics;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace Torleren.PelnoVik.PlatformTran
{
    public unsafe partial class PlatformSessionProxyServer
    {
        /// <summary>
        /// The type of the users the manager serves.
        /// </summary>
        private readonly Type _userType;

        /// <summary>
        /// Makes the proxy of a session the manager's server has accepted. It runs on the manager's
        /// queue and has no tran handle (-1) until one is given to it.
        /// </summary>
        public PlatformSessionProxyServer(ISession session, PlatformTranManager platformTranManager, Type userType, delegate* unmanaged[Cdecl]<short, void> highWaterMarkFn, delegate* unmanaged[Cdecl]<short, void> lowWaterMarkFn)
            :
                base(session, platformTranManager._taskQueue, -1)
        {
            _platformTranManager = platformTranManager;
            _userType = userType;
            _highWaterMarkFn = highWaterMarkFn;
            _lowWaterMarkFn = lowWaterMarkFn;
        }

        /// <summary>
        /// Logs a user joining the session; a user that is not of the manager's user type is
        /// logged as a warning.
        /// </summary>
        private void HandleUserAddedMessage(SessionProxy sender, IMessage message, IUser user, ITask originatingTask)
        {
            if (!_userType.IsInstanceOfType(user))
            {
                Logger.Write(string.Format("{0}Session {1}: user {2} is a {3}, not a {4}", GlobalVariables._procIDInfo, Session.Name, user.UserName, user.GetType().Name, _userType.Name), 0, TraceEventType.Warning, PlatformHostLoggingCategories.PlatformHost);
                return;
            }
            Logger.Write(string.Format("{0}Session {1}: user {2} added", GlobalVariables._procIDInfo, Session.Name, user.UserName), 0, TraceEventType.Information, PlatformHostLoggingCategories.PlatformHost);
        }

        private void HandleUserRemovedMessage(SessionProxy sender, IMessage message, IUser user, ITask originatingTask)
        {
            Logger.Write(string.Format("{0}Session {1}: user {2} removed", GlobalVariables._procIDInfo, Session.Name, user.UserName), 0, TraceEventType.Information, PlatformHostLoggingCategories.PlatformHost);
        }
    }
}
