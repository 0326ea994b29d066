/*
 * Keeps one shared event connection per server node and routes the events arriving on it to
 * handlers registered per link id. Advise finds or creates the sink for a node under a static
 * lock. A new sink opens its own client, reads its server-assigned sink id from the first Advise
 * event, and starts an asynchronous receive loop. Advise then uses the caller's client to ask the
 * server to send that link's events to the sink id, and records the handler. EventReceived
 * dispatches each event by link id and rearms the receive, while Unadvise removes handlers and
 * disposes the sink once none remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Registers to receive events from a server.
    /// </summary>
    internal sealed class ScxComEventSink : IDisposable, RalriFen.Logging.ILoggingSource
    {
        #region Fields.
        private static readonly NLog.Logger log = NLog.LogManager.GetLogger("Event");
        private static readonly StaticLoggingSource staticLoggingSource = new StaticLoggingSource();
        /// <summary>
        /// Shared list of live sinks, searched linearly by comparing nodes with ==, so Advise
        /// reuses one sink per node.
        /// </summary>
        private static readonly List<ScxComEventSink> sinks = new List<ScxComEventSink>();
        /// <summary>
        /// Guards both the shared sinks list and every sink's handlers dictionary; Unadvise takes
        /// it again while already holding it, which Monitor locks allow.
        /// </summary>
        private static readonly object lockObject = new object();

        private readonly ServerNode node;
        /// <summary>
        /// Set from the server's Advise event in Connect and stays 0 until then.
        /// </summary>
        private int sinkId;
        private ScxComClient client;
        /// <summary>
        /// Keyed by link id; Dictionary.Add in Advise throws if the same link id is advised twice
        /// on one sink.
        /// </summary>
        private readonly Dictionary<int, AdviseHandler> handlers = new Dictionary<int, AdviseHandler>();
        #endregion Fields.

        #region ILoggingSource Members
        NLog.Logger RalriFen.Logging.ILoggingSource.Log => ScxComEventSink.log;

        void RalriFen.Logging.ILoggingSource.AddLogProperties(IDictionary<object, object> properties)
        {
            // Splits the sink id into its high and low 16-bit halves, so 0x00030005 is logged as
            // "3:5".
            properties["Id"] = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", this.sinkId >> 16, this.sinkId & 0xFFFF);
        }

        /// <summary>
        /// Gives the static Advise method a logging source before any sink instance exists; it adds
        /// no properties.
        /// </summary>
        private class StaticLoggingSource : RalriFen.Logging.ILoggingSource
        {
            NLog.Logger RalriFen.Logging.ILoggingSource.Log => ScxComEventSink.log;

            void RalriFen.Logging.ILoggingSource.AddLogProperties(IDictionary<object, object> properties)
            {
            }
        }
        #endregion // ILoggingSource.
        #region Methods.
        private ScxComEventSink(ServerNode node)
        {
            this.node = node;
        }

        /// <summary>
        /// Returns the sink that the caller later passes to Unadvise for the same link id.
        /// </summary>
        public static ScxComEventSink Advise(ServerNode node, ScxComClient client, int linkId, AdviseHandler handler)
        {
            lock (lockObject)
            {
                RalriFen.Logging.LogHelper.LogInfo(staticLoggingSource, "Looking for existing event sink for {0}:{1}", node.HostName, node.Port);

                ScxComEventSink sink = null;

                foreach (var existingSink in sinks)
                {
                    if (existingSink.node == node)
                    {
                        RalriFen.Logging.LogHelper.LogInfo(staticLoggingSource, "Existing event sink found, Id = {0}", existingSink.sinkId);
                        sink = existingSink;
                        break;
                    }
                }

                if (sink == null)
                {
                    RalriFen.Logging.LogHelper.LogInfo(staticLoggingSource, "No event sink found - creating new sink");

                    // create a new sink.
                    sink = new ScxComEventSink(node);
                    // Connect runs before Add, so a sink whose connection or handshake throws is
                    // never listed.
                    sink.Connect();
                    sinks.Add(sink);
                }

                RalriFen.Logging.LogHelper.LogInfo(staticLoggingSource, "Advising server of event sink {0} for link {1}", sink.sinkId, linkId);

                // advise the server of the event sink.
                client.Reset();

                // The request body is the link id followed by the sink id, written after
                // client.Reset().
                client.Writer.Write(linkId);
                client.Writer.Write(sink.sinkId);
                client.SendRequest(CommonMethodCode.Advise);

                RalriFen.Logging.LogHelper.LogInfo(staticLoggingSource, "Advise complete");

                // The handler is recorded only after SendRequest returns, so a failed request
                // leaves nothing registered; an event for this link arriving earlier finds no
                // handler and is only logged as a warning.
                sink.handlers.Add(linkId, handler);

                return sink;
            }
        }

        /// <summary>
        /// The handler is removed in the finally block, so local cleanup happens even when the
        /// Unadvise request throws; a false sendUnadvise skips the request entirely.
        /// </summary>
        public void Unadvise(ScxComClient client, int linkId, bool sendUnadvise)
        {
            lock (lockObject)
            {
                RalriFen.Logging.LogHelper.LogInfo(this, "Removing event sink for link {0}", linkId);

                try
                {
                    if (sendUnadvise)
                    {
                        RalriFen.Logging.LogHelper.LogInfo(this, "Unadvising server of event sink");
                        // Nothing is written to the client's writer before this request here.
                        client.SendRequest(CommonMethodCode.Unadvise);
                        RalriFen.Logging.LogHelper.LogInfo(this, "Unadvise complete");
                    }
                }
                finally
                {
                    // remove handler for link.
                    this.handlers.Remove(linkId);

                    // remove sink if it is no longer required.
                    if (this.handlers.Count == 0)
                    {
                        RalriFen.Logging.LogHelper.LogInfo(this, "Final link removed - disposing");
                        // Disposing disconnects the sink's own client; removing it from sinks then
                        // makes the next Advise for this node create a fresh sink.
                        this.Dispose();

                        lock (lockObject)
                        {
                            sinks.Remove(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Connects to the server.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "If the connection closes during establishing the link it should not throw back to be handled elsewhere.")]
        private void Connect()
        {
            RalriFen.Logging.LogHelper.LogInfo(this, "Connecting to {0}:{1} using {2} protocol with compression {3}", node.HostName, node.Port, node.ConnectionType, node.UseCompression ? "enabled" : "disabled");

            // connect to server.
            this.client = ScxComClient.CreateClient(node.ConnectionType, this);
            this.client.Connect(node, LinkType.Advise);

            RalriFen.Logging.LogHelper.LogInfo(this, "Connection established: PeerVersion = {0} ", this.client.PeerVersion);

            RalriFen.Logging.LogHelper.LogInfo(this, "Waiting for advise event from server");

            // read send advise response.
            if (client.EndReceiveEvent(client.BeginReceiveEvent(null)) != -1)
            {
                throw new CommunicationsException(ExceptionMessages.Communications_UnexpectedEventDuringAdviseConnect);
            }

            // The handshake event must carry link id -1 and event code Advise; any other value
            // aborts Connect with a CommunicationsException.
            if (client.Reader.ReadInt32() != CommonEventCode.Advise)
            {
                throw new CommunicationsException(ExceptionMessages.Communications_UnexpectedEventDuringAdviseConnect);
            }

            // The handshake payload after the event code is the sink id that Advise sends to the
            // server.
            this.sinkId = client.Reader.ReadInt32();

            RalriFen.Logging.LogHelper.LogInfo(this, "Connection complete");

            // start waiting for further events.
            client.BeginReceiveEvent(this.EventReceived);
        }

        /// <summary>
        /// Called when an event is received.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "RalriFen COM API, this method is invoked by Windows so we have to retain identical naming convention for compatibility.")]
        private void EventReceived(IAsyncResult result)
        {
            // The next receive is started only after the handler returns, so events on one sink
            // are handled one at a time and in arrival order, and the handler reads its payload
            // from client.Reader before the next event overwrites it.
            try
            {
                // read link state.
                int linkId = client.EndReceiveEvent(result);

                // check for shutdown.
                if (linkId == -1)
                {
                    // After the handshake, a link id of -1 means the server is shutting the sink
                    // down; the loop stops without rearming.
                    client.Dispose();
                    lock (lockObject)
                    {
                        sinks.Remove(this);
                    }
                    return;
                }

                // read event id.
                int eventId = client.Reader.ReadInt32();

                RalriFen.Logging.LogHelper.LogInfo(this, "Event {0} received for link {1}", eventId, linkId);

                // find handler.
                AdviseHandler handler = null;

                // The lookup takes the lock because Advise and Unadvise change the dictionary from
                // other threads, while the handler itself runs outside the lock.
                lock (lockObject)
                {
                    handlers.TryGetValue(linkId, out handler);
                }

                // apply callback.
                if (handler != null)
                {
                    handler(eventId, client.Reader);
                }
                else
                {
                    RalriFen.Logging.LogHelper.LogWarn(this, "No handler found for link {0}", linkId);
                }

                // wait for the next event.
                client.BeginReceiveEvent(this.EventReceived);
            }
            catch (CommunicationsException e)
            {
                // Only CommunicationsException is caught here; on it the client is disposed and
                // the sink leaves the shared list, so a later Advise connects anew.
                client.Dispose();
                lock (lockObject)
                {
                    sinks.Remove(this);
                }
                RalriFen.Logging.LogHelper.LogErrorException(this, e, "Exception processing event");
            }
        }

        /// <summary>
        /// Handles cleanup sensitive to managed/unmanaged environments.
        /// </summary>
        private void Dispose(bool disposing)
        {
            RalriFen.Logging.LogHelper.LogInfo(this, "Dispose( [IN] )");
            // Only called with true here, so the client is always disconnected.
            if (disposing)
            {
                this.client.Disconnect();
            }
            RalriFen.Logging.LogHelper.LogInfo(this, "Dispose( [OUT] )");
        }

        #endregion Methods.
    }
}
