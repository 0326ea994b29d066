/*
 * Server-side proxy that the manager creates for each incoming session. On top of the base proxy
 * it handles messages that add and remove users. Attach registers those two handlers after
 * base.Attach, and Detach removes them before base.Detach. Shutdown first removes the proxy from
 * its manager and then enqueues a stop of its session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Torleren.Platform.Transport;
using Torleren.Platform.Net.Message;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;


namespace Torleren.PelnoVik.PlatformTran
{
    public partial class PlatformSessionProxyServer : PlatformSessionProxy
    {
        private readonly PlatformTranManager _platformTranManager;
        /// <summary>
        /// CnsServer session proxy instance.
        /// </summary>
        private GCHandle _sessionInst;

        #region Delegates
        /// <summary>
        /// Attach
        /// </summary>
        [SuppressMessage( "Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Attach")]
        public override void Attach()
        {
            base.Attach();

            RegisterReceivedUserMessageHandler(typeof(AddUserMessage), HandleUserAddedMessage);
            RegisterReceivedUserMessageHandler(typeof(RemoveUserMessage), HandleUserRemovedMessage);
        }

        public override void Detach()
        {
            UnregisterReceivedUserMessageHandler(typeof(AddUserMessage));
            UnregisterReceivedUserMessageHandler(typeof(RemoveUserMessage));

            base.Detach();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Exposes the GCHandle to internal code only; this class neither allocates nor frees it.
        /// </summary>
        internal GCHandle SessionInst
        {
            get { return _sessionInst; }
            set { _sessionInst = value; }
        }
        #endregion

        #region Interaction
        /// <summary>
        /// Shut down the PSX.
        /// </summary>
        internal void Shutdown()
        {
            _platformTranManager.RemoveSessionProxy(this);
            Session.Stop().Enqueue();
        }
        #endregion
    }
}
