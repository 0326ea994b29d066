/*
 * Base for one client connection to a server node. The constructor creates the transport client,
 * Connect opens it and exchanges client details, and Advise and Unadvise reference-count a single
 * event sink whose notifications reach the abstract OnEventReceived. The user identity, and the
 * database features read during Connect, are kept as state for derived classes. Dispose removes
 * any active sink before disposing the client, and once the client is null, Connect refuses to
 * run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalriFen.Logging;
using NLog;

namespace RalriFen.Client.Advanced
{
    abstract class ScxComLink : IDisposable, ILoggingSource
    {
        private static int nextId = 1;
        private readonly ServerNode node;
        private readonly string clientName;
        /// <summary>
        /// Each instance takes the next number from a static counter starting at 1. This number
        /// identifies the link to the event sink and appears in log entries as Id.
        /// </summary>
        private readonly int linkId = nextId++;

        private ScxComClient client;
        private ScxComEventSink eventSink;
        /// <summary>
        /// Number of outstanding Advise calls; the event sink exists only while it is non-zero.
        /// </summary>
        private int adviseCount;
        /// <summary>
        /// Keeps its default value unless Connect reads it from a peer new enough to send it.
        /// </summary>
        private DatabaseFeatures features;
        private ObjectId userId = ObjectId.Null;
        private string userName = string.Empty;
        
        protected abstract Logger Log { get; }

        /// <summary>
        /// Handed to the event sink as its callback, so derived classes receive each notification's
        /// code and a reader for its payload.
        /// </summary>
        protected abstract void OnEventReceived(int eventCode, ScxComReader reader);


        protected ScxComLink(ServerNode node, string clientName)
        {
            this.node = node;
            this.clientName = clientName;

            this.client = ScxComClient.CreateClient(node.ConnectionType, this);
        }


        protected ScxComClient Client
        {
            get { return this.client; }
        }


        protected DatabaseFeatures Features
        {
            get { return this.features; }
        }


        protected ObjectId UserId
        {
            get { return this.userId; }
            set { this.userId = value; }
        }


        protected string UserName
        {
            get { return this.userName; }
            set { this.userName = value; }
        }
        

        protected ServerNode Node
        {
            get { return this.node; }
        }
        

        protected string ClientName
        {
            get { return this.clientName; }
        }

        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected void Connect(LinkType linkType)
        {
            // Dispose sets client to null, so a disposed link cannot reconnect.
            if (client == null)
            {
                throw new ObjectDisposedException(null);
            }

            LogHelper.LogInfo(this, "Connecting to {0}:{1} using {2} protocol with compression {3}", node.HostName, node.Port, node.ConnectionType, node.UseCompression ? "enabled" : "disabled");

            // Open the link.
            client.Connect(node, linkType);
            
            LogHelper.LogInfo(this, "Connection established: PeerVersion = {0} ", Client.PeerVersion);

            // Send our platform details.  
            NativeMethods.TIME_ZONE_INFORMATION timeZoneInfo;
            // If the time zone cannot be read, a zeroed structure with empty names is sent
            // instead, so the request layout stays the same.
            if (NativeMethods.GetTimeZoneInformation(out timeZoneInfo) == NativeMethods.TIME_ZONE_ID_INVALID)
            {
                timeZoneInfo = new NativeMethods.TIME_ZONE_INFORMATION();
                timeZoneInfo.DaylightName = timeZoneInfo.StandardName = string.Empty;
            }

            LogHelper.LogInfo(this, "Sending client details: timeZoneInfo.Bias = {0} ({1})", TimeSpan.FromMinutes(timeZoneInfo.Bias), timeZoneInfo.StandardName);

            // Clears the writer first so the fields below form the whole SetClientDetails request.
            client.Reset();
            client.Writer.Write(timeZoneInfo);
            // The culture id is sent when the peer's minor version is below 69 or its build is
            // below 3299. A peer at minor 69, build 3300 skips it, while minor 68, build 4000
            // still receives it.
            if (client.PeerVersion.Minor < 69 || client.PeerVersion.Build < 3299)
            { // NB: Don't serialize the LCID to versions >= 5.69.3299
                ((System.IO.BinaryWriter) client.Writer).Write(CultureInfo.CurrentCulture.LCID);
            }
            client.Writer.WriteBOOL(false); // Depricated: MultiUserActive
            client.Writer.Write(string.Empty); // Depricated: SubLocation
            // The client name is sent only to peers at minor 69 or above and build 3412 or above.
            if (client.PeerVersion.Minor >= 69 && client.PeerVersion.Build >= 3412)
            {
                client.Writer.Write(clientName); // Client Name
            }
            client.SendRequest(CommonMethodCode.SetClientDetails);
            
            // Read access details.
            if (client.PeerVersion.Minor >= 69 && client.PeerVersion.Build >= 3299)
            {
                // Read after the request is sent, under the same version test that drops the
                // culture id.
                features = (DatabaseFeatures) client.Reader.ReadInt32();
            }

            LogHelper.LogInfo(this, "Connection complete");
        }

        protected void Advise()
        {
            LogHelper.LogInfo(this, "Advise( [IN] )");
            
            // Only the first Advise creates the sink; later calls just count. Two Advise calls
            // followed by one Unadvise keep notifications flowing.
            if (adviseCount == 0)
            {
                LogHelper.LogInfo(this, "Creating new event sink");

                // Request notifications
                eventSink = ScxComEventSink.Advise(node, client, linkId, this.OnEventReceived);
                adviseCount = 1;

                LogHelper.LogInfo(this, "Event sink created");
            }
            else
            {
                adviseCount++;
                LogHelper.LogInfo(this, "Advise count incremented");
            }
            LogHelper.LogInfo(this, "Advise( [OUT] )");
        }

        protected void Unadvise()
        {
            LogHelper.LogInfo(this, "Unadvise( [IN] )");

            // The sink is torn down only when the last outstanding Advise is released. The final
            // argument here is true, while Dispose passes false.
            if (adviseCount == 1)
            {
                LogHelper.LogInfo(this, "Removing event sink");

                // End notifications
                eventSink.Unadvise(client, linkId, true);
                eventSink = null;
                adviseCount = 0;

                LogHelper.LogInfo(this, "Event sink removed");
            }
            else
            {
                adviseCount--;
                LogHelper.LogInfo(this, "Advise count decremented");
            }
            LogHelper.LogInfo(this, "Unadvise( [OUT] )");
        }


        protected virtual void Dispose(bool disposing)
        {
            LogHelper.LogInfo(this, "Dispose( [IN] disposing = {0} )", disposing);

            if (disposing && client != null)
            {
                // Any active sink is removed, whatever the count, before the client is disposed,
                // since Unadvise is given that client.
                if (adviseCount != 0)
                {
                    eventSink.Unadvise(client, linkId, false);
                    eventSink = null;
                    adviseCount = 0;
                }

                client.Dispose();
                client = null;
            }
            
            LogHelper.LogInfo(this, "Dispose( [OUT] )");
        }

        Logger ILoggingSource.Log
        {
            get { return this.Log; }
        }

        void ILoggingSource.AddLogProperties(IDictionary<object, object> properties)
        {
            // Lets log entries from several links be told apart by link number.
            properties["Id"] = this.linkId;
        }
    }
}
