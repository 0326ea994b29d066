/*
 * Carries requests, responses and server-pushed events between this client and a RalriFen server
 * over a TCP socket wrapped in SecureSocket. A caller gets a client from CreateClient and runs the
 * handshake with Connect. For each request it calls Reset, writes the body through Writer and
 * calls SendRequest, which sends the stream and then receives the response into that same
 * ChunkedMemoryStream for Reader to consume. Because the writer, the reader and the send and
 * receive paths share one stream, only one request or response can occupy it at a time. When
 * checksums are negotiated, each header and body carries transaction ids and CRCs that are checked
 * on receipt, and larger payloads can be deflated into length-flagged blocks.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Implements a base class for the connection to a RalriFen server.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "We will put together with ScxComClientTcp in v6.72.")]
    internal abstract class ScxComClient : IDisposable
    {
        #region Fields.
        private readonly RalriFen.Logging.ILoggingSource log;
        private VersionNumber peerVersion;
        /// <summary>
        /// Single buffer shared by reader, writer and the socket send/receive paths; a null value
        /// marks the object as disposed for Reset and Dispose.
        /// </summary>
        private ChunkedMemoryStream stream;
        private ScxComReader reader;
        private ScxComWriter writer;
        #endregion Fields.

        #region Properties.
        /// <summary>Is a secure session currently established.</summary>
        public abstract bool IsSecureSession { get; }
        #endregion Properties.

        #region Methods.

        // Methods.
        public abstract void Connect(ServerNode node, LinkType linkType);
        /// <summary>
        /// Transport-specific operations that derived classes implement; SendRequest sends the
        /// request in Stream and leaves the response in Stream, and the event pair waits for pushed
        /// events on the same connection.
        /// </summary>
        public abstract void SendRequest(int requestCode);
        public abstract IAsyncResult BeginReceiveEvent(AsyncCallback callback);
        public abstract int EndReceiveEvent(IAsyncResult result);
        public abstract void Disconnect();
        public abstract void StartSecureSession(byte[] readHmac, byte[] writeHmac, byte[] readKey, byte[] writeKey, byte[] readIV, byte[] writeIV);
        public abstract void EndSecureSession();

        /// <summary>Default constructor. Hides constructor from inheritors outside this assembly.</summary>
        /// <param name="log">The logging source.</param>
        protected ScxComClient(RalriFen.Logging.ILoggingSource log)
        {
            this.log = log;
            // The stream must exist before the reader and writer that wrap it, and both must exist
            // before PeerVersion is set, because the setter pushes the value into them.
            stream = new ChunkedMemoryStream();
            reader = new ScxComReader(stream);
            writer = new ScxComWriter(stream);
            // Until the server reports its own version during Connect, the peer is assumed to
            // speak the current version.
            this.PeerVersion = VersionNumber.CurrentVersion;
        }

        /// <summary>Gets the reader.</summary>
        public ScxComReader Reader
        {
            get { return reader; }
        }

        /// <summary>Gets the writer.</summary>
        public ScxComWriter Writer
        {
            get { return writer; }
        }

        /// <summary>The version number of the server we are connected to.</summary>
        public VersionNumber PeerVersion
        {
            get { return peerVersion; }

            // Only derived classes change the peer version, and the new value is copied into the
            // reader and the writer so their encoding matches the negotiated protocol.
            protected set
            {
                peerVersion = value;
                Reader.PeerVersion = value;
                Writer.PeerVersion = value;
            }
        }

        protected ChunkedMemoryStream Stream
        {
            get { return stream; }
        }

        protected RalriFen.Logging.ILoggingSource Log
        {
            get { return log; }
        }

        /// <summary>
        /// Creates a new instance of a RalriFen client that
        /// uses the protocol specified in the node.
        /// </summary>
        /// <param name="type">The type of connection to create.</param>
        /// <param name="log">The source of logging messages.</param>
        public static ScxComClient CreateClient(ConnectionType type, RalriFen.Logging.ILoggingSource log)
        {
            // Only ConnectionType.Standard is handled; any other value falls through to
            // NotImplementedException.
            switch (type)
            {
                case ConnectionType.Standard:
                    return new ScxComClientTcp(log);
            }

            // bad protocol.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resets the client so that it can process a new request.
        /// </summary>
        public void Reset()
        {
            // Stream is null only after Dispose, so this is the disposed check.
            if (stream == null)
            {
                throw new ObjectDisposedException(null);
            }

            // Keeps the first four bytes and drops everything after them. SendRequest later
            // overwrites those four bytes with the request code, and the writer appends the new
            // body after them. Example: a previous 300-byte request is cut back to 4 bytes and the
            // position is left at 4.
            stream.SetLength(4);
            stream.Seek(0, SeekOrigin.End);
        }

        /// <summary>Disposes the object.</summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Processes an exception returned by the server.</summary>
        /// <param name="requestCode">The request code.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "There is not a more suitable exception to catch")]
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods",
            Justification = "The method is only accessible to the assembly that defines it.")]
        protected void ProcessServerException(int requestCode)
        {
            // The server's exception payload is two strings, a type name and then a message, read
            // from the response body that ReceiveStream left at position 0.
            string exceptionName = reader.ReadString();
            string exceptionMessage = reader.ReadString();

            Exception exception;

            try
            {
                // get exception type - must be defined in Core            
                var type = exceptionName.IndexOf('.') == -1 ? Type.GetType("RalriFen.Client." + exceptionName) : Type.GetType(exceptionName);

                // The named type must be concrete and derive from Exception; otherwise the
                // ArgumentException thrown here is caught just below and turned into a
                // CommunicationsException.
                if (type == null || type.IsAbstract || !type.IsSubclassOf(typeof(Exception)))
                {
                    throw new ArgumentException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Argument_InvalidExceptionClass, exceptionName));
                }

                // check for message constructor.
                var constructor = type.GetConstructor(new[] { typeof(string) });

                // A public constructor taking a single string is required so the server message
                // can be passed in.
                if (constructor == null || constructor.IsAbstract)
                {
                    throw new ArgumentException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Argument_InvalidExceptionConstructor, exceptionName));
                }

                // create exception.
                exception = (Exception)constructor.Invoke(new object[] { exceptionMessage });
                // RalriFen exceptions carry further fields in the payload after the two strings,
                // and InitProperties reads them from the same reader.
                var scxException = exception as RalriFenException;
                if (scxException != null)
                {
                    scxException.InitProperties(this.reader);
                }

                // The built exception is only logged here; it is thrown after the try block, so it
                // does not pass through the wrapping catch clauses below.
                RalriFen.Logging.LogHelper.LogErrorException(this.Log, exception, "Exception returned by server for a {0} request", requestCode);
            }
            catch (ArgumentException ae)
            {
                RalriFen.Logging.LogHelper.LogErrorException(this.Log, ae, "Error constructing server exception for a {0} request", requestCode);
                throw new CommunicationsException(ExceptionMessages.Communications_ConstructException, ae);
            }
            catch (TargetInvocationException tie)
            {
                RalriFen.Logging.LogHelper.LogErrorException(this.Log, tie, "Error constructing server exception for a {0} request", requestCode);
                throw new CommunicationsException(ExceptionMessages.Communications_ConstructException, tie);
            }

            // throw exception to caller.
            throw exception;
        }

        /// <summary>Handles cleanup sensitive to managed/unmanaged environments.</summary>
        protected virtual void Dispose(bool disposing)
        {
            // The null check on stream makes repeated Dispose calls do nothing after the first
            // one.
            if (disposing && this.stream != null)
            {
                this.stream.Close();
                this.stream = null;

                this.reader.Close();
                this.reader = null;

                this.writer.Close();
                this.writer = null;
            }
        }

        #endregion Methods.
    }

    /// <summary>
    /// Implements the RalriFen protocol using TCP/IP as a transport.
    /// </summary>
    /// <seealso cref="ScxComClient" />
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "We will put together with ScxComClient in v6.72.")]
    internal class ScxComClientTcp : ScxComClient
    {
        #region Constants.
        // payloads larger than this size will be compressed.
        private const int CompressThreshold = 250;

        // A flag that indicates payload is compressed.
        private const uint CompressedLengthFlag = 0x80000000;

        // A mask to extracts the payload length from a header field.
        private const uint CompressedLengthMask = 0x7FFFFFFF;
        #endregion Constants.

        #region Fields.
        /// <summary>
        /// Copied from the node on Connect; it decides both the CompressedLink flag in the
        /// handshake and whether SendStream compresses.
        /// </summary>
        private bool useCompression;
        private SecureSocket secureSocket;
        /// <summary>
        /// Expected transaction id of the next header received, shared by request responses and
        /// pushed events and incremented once per checked header.
        /// </summary>
        private uint receiveTransactionId;
        /// <summary>
        /// Transaction id put into each checked request header, incremented after each send.
        /// </summary>
        private uint sendTransactionId;
        /// <summary>
        /// Set by Dispose; Connect and SendRequest refuse to run once it is true.
        /// </summary>
        private bool disposed;
        #endregion Fields.

        #region Construction.
        /// <summary>Instantiate an instance of ScxComClientTcp.</summary>
        /// <param name="log">The logging source.</param>
        public ScxComClientTcp(RalriFen.Logging.ILoggingSource log)
            : base(log)
        {
        }
        #endregion Construction.

        #region Properties.
        /// <summary>Is a secure session currently established.</summary>
        public override bool IsSecureSession { get { return this.secureSocket.Secure; } }
        #endregion Properties.

        #region Methods.
        /// <summary>
        /// Connects to the specified RalriFen server.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="linkType">Type of the link.</param>
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Connect",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        public override void Connect(ServerNode node, LinkType linkType)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(null);
            }

            try
            {
                // During the handshake the socket uses the connect timeout for both directions;
                // the final statement of the try block switches to the steady-state timeout.
                useCompression = node.UseCompression;

                // connect to server.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    SendTimeout = (int)node.ConnectTimeout.TotalMilliseconds,
                    ReceiveTimeout = (int)node.ConnectTimeout.TotalMilliseconds,
                    NoDelay = true
                };

                socket.Connect(node.HostName, node.Port);
                // Every send and receive after this point goes through SecureSocket, which also
                // keeps the running CRC used by the checksum checks.
                secureSocket = new SecureSocket(socket);

                // Interop version.
                this.SendInt32((int)this.PeerVersion);

                // Link type.
                this.SendInt32((int)linkType);

                // get string identifier for client.
                IPEndPoint ep = (IPEndPoint)socket.LocalEndPoint;
                // Identifies the client by its local address and the operating-system session id
                // of the current process.
                string clientId = string.Format(CultureInfo.InvariantCulture, "IP {0}, Session {1}", ep.Address, Process.GetCurrentProcess().SessionId);

                // The length is counted in characters and includes the terminator. Example: a
                // 20-character id sends 21, then 40 bytes of UTF-16 text, then the 2 bytes
                // BitConverter gives for a '\0' char.
                this.SendInt32(clientId.Length + 1);
                this.SendBytes(Encoding.Unicode.GetBytes(clientId));
                this.SendBytes(BitConverter.GetBytes('\0'));

                // set connection options.
                ConnectionFlags options = ConnectionFlags.GetServerVersion | ConnectionFlags.NetFxClient | ConnectionFlags.IncludeChecksums;
                // Compression is requested only if the node asks for it; SendStream still sends
                // small payloads uncompressed.
                if (this.useCompression)
                {
                    options |= ConnectionFlags.CompressedLink;
                }
                this.SendInt32((int)options);

                // read confirmation (or redirect)
                var statusCode = (NativeMethods.HRESULT)this.ReceiveInt32();

                // A failed status ends the handshake here, since
                // ThrowExceptionForFailureStatusCode always throws.
                if (NativeMethods.HRESULTFailed(statusCode))
                {
                    RalriFen.Logging.LogHelper.LogError(this.Log, "The server returned {0} during connection to {1}:{2}", statusCode, node.HostName, node.Port);
                    ThrowExceptionForFailureStatusCode(statusCode);
                }

                // Because GetServerVersion was requested, the server can answer with this status,
                // which is followed by a second status and then the version number.
                if (statusCode == NativeMethods.HRESULT.SCX_S_REPLY_WITH_SERVER_VERSION)
                {
                    statusCode = (NativeMethods.HRESULT)this.ReceiveInt32();

                    // check for failure that arrived with version response.
                    if (NativeMethods.HRESULTFailed(statusCode))
                    {
                        RalriFen.Logging.LogHelper.LogError(this.Log, "The server returned {0} during connection to {1}:{2}", statusCode, node.HostName, node.Port);
                        ThrowExceptionForFailureStatusCode(statusCode);
                    }

                    // Setting PeerVersion also updates Reader and Writer, so later requests are
                    // encoded for the server's version.
                    this.PeerVersion = new VersionNumber(this.ReceiveInt32());

                    // Servers whose Minor or Build field is below the fixed minimums are rejected
                    // before any request is made.
                    if (PeerVersion.Minor < 67 || PeerVersion.Build < 2965)
                    {
                        throw new CommunicationsException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Communications_UnsupportedServerVersion, PeerVersion));
                    }

                    // Checksums and transaction ids are used only when the server build meets this
                    // threshold; every checked path in this class branches on this flag.
                    this.secureSocket.CalculateChecksums = (PeerVersion.Build >= 3568);
                }

                // configure the socket.
                socket.SendTimeout = socket.ReceiveTimeout = (int)((linkType == LinkType.ScxManager) ? node.PollTimeout : node.RequestTimeout).TotalMilliseconds;
            }
            catch (SocketException se)
            {
                // Socket failures anywhere in the handshake reach callers only as
                // CommunicationsException with the socket error as inner exception.
                RalriFen.Logging.LogHelper.LogErrorException(this.Log, se, "Socket error during connection to {0}:{1}", node.HostName, node.Port);
                throw new CommunicationsException(ExceptionMessages.Communications_SocketError, se);
            }
        }

        /// <summary>
        /// Closes the connection to the server.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Disconnect",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        public override void Disconnect()
        {
            // Taking the socket and clearing the field in one atomic step lets only one caller
            // close it; later calls, and the event methods, see null.
            SecureSocket socket = System.Threading.Interlocked.Exchange(ref this.secureSocket, null);
            if (socket != null)
            {
                // Shutdown is attempted only while connected; Close runs in either case.
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                }

                socket.Close();
            }
        }

        /// <summary>
        /// Sends a request to the server and waits for a response.
        /// </summary>
        /// <param name="requestCode">The request code.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Request",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "We will put together with ScxComReader.Read() in v6.72.")]
        public override void SendRequest(int requestCode)
        {
            // The checks run in this order so a disposed client reports ObjectDisposedException
            // and not "Not connected".
            if (disposed)
            {
                throw new ObjectDisposedException(null);
            }

            if (this.secureSocket == null)
            {
                throw new InvalidOperationException("Not connected");
            }

            try
            {
                // write data out to the socket.
                Stream.Seek(0L, SeekOrigin.Begin);
                // The request code goes into the four bytes that Reset kept at the start of
                // Stream, so it is sent as the first four bytes of the body.
                Stream.Write(BitConverter.GetBytes(requestCode), 0, sizeof(int));
                // Rewinding is required because SendStream sends from the current position to the
                // end.
                Stream.Seek(0L, SeekOrigin.Begin);

                // The CRC restarts here so the header checksum covers only the compressed flag and
                // the transaction id.
                if (secureSocket.CalculateChecksums)
                {
                    secureSocket.ResetCrc();
                }

                // write "compressed" flag and body checksum.
                this.SendInt32(this.useCompression ? 1 : 0);

                // The argument Crc is read before its own bytes are written, so the sent value
                // covers the flag and the id only; the CRC is then reset so the body is checked
                // separately.
                if (secureSocket.CalculateChecksums)
                {
                    this.SendUInt32(this.sendTransactionId++);
                    this.SendUInt32(this.secureSocket.Crc);
                    secureSocket.ResetCrc();
                }

                // write request body.
                this.SendStream();

                // The body checksum covers all bytes SendStream wrote: the length prefix and data,
                // or every compressed block with its header.
                if (secureSocket.CalculateChecksums)
                {
                    this.SendUInt32(this.secureSocket.Crc);
                    secureSocket.ResetCrc();
                }

                // Marks the end of the outgoing message on the SecureSocket before the response is
                // read.
                secureSocket.WriteComplete();

                // get response status.
                var statusCode = (NativeMethods.HRESULT)this.ReceiveInt32();

                if (secureSocket.CalculateChecksums)
                {
                    var receivedTransactionId = this.ReceiveUInt32();
                    // Crc is taken after the status and transaction id are read but before the
                    // sender's CRC, so it covers exactly those two fields.
                    uint calculatedCrc = this.secureSocket.Crc;
                    uint sentCrc = this.ReceiveUInt32();

                    if (sentCrc != calculatedCrc)
                    {
                        throw new CommunicationsException(ExceptionMessages.Communications_HeaderCRCMismatch);
                    }


                    // The expected counter advances whether or not the ids match, so the mismatch
                    // message reports the already-incremented value.
                    if (receivedTransactionId != this.receiveTransactionId++)
                    {
                        throw new CommunicationsException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Communications_TransactionIdMismatch, receivedTransactionId, this.receiveTransactionId));
                    }

                    secureSocket.ResetCrc();
                }

                // check status.
                if (NativeMethods.HRESULTFailed(statusCode))
                {
                    // On a failed status the response body is not read;
                    // ThrowExceptionForFailureStatusCode always throws.
                    RalriFen.Logging.LogHelper.LogError(this.Log, "The server returned {0} for a {1} request", statusCode, requestCode);
                    ThrowExceptionForFailureStatusCode(statusCode);
                }

                // read response body.
                this.ReceiveStream();

                // The body CRC covers the length header and all payload bytes read by
                // ReceiveStream.
                if (secureSocket.CalculateChecksums)
                {
                    uint calculatedCrc = this.secureSocket.Crc;
                    uint sentCrc = this.ReceiveUInt32();

                    if (sentCrc != calculatedCrc)
                    {
                        throw new CommunicationsException(ExceptionMessages.Communications_BodyCRCMismatch);
                    }

                    secureSocket.ResetCrc();
                }

                // Marks the end of the incoming message on the SecureSocket.
                secureSocket.ReadComplete();

                // throw an exception returned by the server.
                if (statusCode == NativeMethods.HRESULT.S_FALSE)
                {
                    // S_FALSE means the body holds a serialized server exception instead of a
                    // normal result; ProcessServerException reads it and always throws.
                    this.ProcessServerException(requestCode);
                }
            }
            catch (SocketException se)
            {
                // Only socket errors are wrapped; CommunicationsExceptions from the checks above
                // pass through unchanged.
                RalriFen.Logging.LogHelper.LogErrorException(this.Log, se, "Socket error during a {0} request", requestCode);
                throw new CommunicationsException(ExceptionMessages.Communications_SocketError, se);
            }
        }

        /// <summary>
        /// Initiates an asynchronous operation to wait for for an event
        /// </summary>
        /// <param name="callback">Teh method to invoke when teh event is received.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
        Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        public override IAsyncResult BeginReceiveEvent(AsyncCallback callback)
        {
            try
            {
                // The field is read once into a local so that a concurrent Disconnect, which
                // clears it, cannot change the socket between the null check and the call.
                SecureSocket socket = this.secureSocket;
                if (socket == null)
                {
                    return null;
                }

                // The four-byte buffer holds the event's link id; it is passed as the async state
                // so EndReceiveEvent can decode it.
                byte[] buffer = new byte[4];
                return socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, callback, buffer);
            }
            catch (SocketException se)
            {
                RalriFen.Logging.LogHelper.LogErrorException(this.Log, se, "Socket error during Begin Receive Event");
                throw new CommunicationsException(ExceptionMessages.Communications_SocketError, se);
            }
            catch (ObjectDisposedException)
            {
                // A socket closed by another thread is reported as null, the same as not being
                // connected.
                return null;
            }
        }

        /// <summary>
        /// Completes an asynchronous operation to wait for an event.
        /// </summary>
        /// <returns>The link id for the link that this event is for. -1 if the connection has closed.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "We will put together with ScxComReader.Read() in v6.72.")]
        public override int EndReceiveEvent(IAsyncResult result)
        {
            try
            {
                // The CRC is restarted before the receive completes so the header check starts
                // with this event.
                if (secureSocket.CalculateChecksums)
                {
                    secureSocket.ResetCrc();
                }

                // finish reading data.
                int bytesRead = this.secureSocket.EndReceive(result);

                // check for shutdown.
                if (bytesRead == 0)
                {
                    // Zero bytes means the server closed the connection; -1 tells the caller no
                    // event arrived.
                    return -1;
                }

                // Event headers share receiveTransactionId with request responses, so events and
                // responses are counted in the order they arrive.
                if (secureSocket.CalculateChecksums)
                {
                    var receivedTransactionId = this.ReceiveUInt32();
                    uint calculatedCrc = this.secureSocket.Crc;
                    uint sentCrc = this.ReceiveUInt32();

                    if (sentCrc != calculatedCrc)
                    {
                        throw new CommunicationsException(ExceptionMessages.Communications_HeaderCRCMismatch);
                    }

                    if (receivedTransactionId != this.receiveTransactionId++)
                    {
                        throw new CommunicationsException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Communications_TransactionIdMismatch, receivedTransactionId, this.receiveTransactionId));
                    }

                    secureSocket.ResetCrc();
                }

                // read event data size.
                this.ReceiveStream();

                // The event body is read into Stream in the same way as a response body, replacing
                // whatever the last response left there.
                if (secureSocket.CalculateChecksums)
                {
                    uint calculatedCrc = this.secureSocket.Crc;
                    uint sentCrc = this.ReceiveUInt32();

                    if (sentCrc != calculatedCrc)
                    {
                        throw new CommunicationsException(ExceptionMessages.Communications_HeaderCRCMismatch);
                    }

                    secureSocket.ResetCrc();
                }

                // return link id.
                return BitConverter.ToInt32((byte[])result.AsyncState, 0);
            }
            catch (SocketException se)
            {
                throw new CommunicationsException(ExceptionMessages.Communications_SocketError, se);
            }
            catch (ObjectDisposedException)
            {
                // another thread called closed.
                return -1;
            }
            catch (NullReferenceException)
            {
                // another thread called closed.
                return -1;
            }
        }
        public override void  StartSecureSession(byte[] readHmac, byte[] writeHmac, byte[] readKey, byte[] writeKey, byte[] readIV, byte[] writeIV)
        {
            // Passes the keys, IVs and HMAC keys for each direction to SecureSocket, which then
            // handles encryption for the connection.
            this.secureSocket.StartSecureSession(readHmac, writeHmac, readKey, writeKey, readIV, writeIV);
        }
        public override void EndSecureSession()
        {
            this.secureSocket.EndSecureSession();
        }
        /// <summary>Handles cleanup sensitive to managed/unmanaged environments.</summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "RalriFen API is based on COM so we have to retain identical naming convention for compatibility.")]
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The disposed flag makes Disconnect run at most once, and the finally block still
                // releases the base stream, reader and writer if Disconnect throws.
                if (disposing && !disposed)
                {
                    this.Disconnect();
                    disposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// Throws an exception for the SCX failure status code.
        /// </summary>
        /// <param name="status">The status.</param>
        private static void ThrowExceptionForFailureStatusCode(NativeMethods.HRESULT status)
        {
            // Known server failure codes map to specific messages, and both database-check and
            // server-state failures share one message.
            switch (status)
            {
                case NativeMethods.HRESULT.SCX_E_DB_CHECK_FAILED:
                case NativeMethods.HRESULT.SCX_E_SERVER_STATE:
                    throw new CommunicationsException(ExceptionMessages.Communications_ServerInInvalidState);

                case NativeMethods.HRESULT.SCX_E_NO_LICENCE:
                    throw new CommunicationsException(ExceptionMessages.Communications_ConnectionNotLicensed);

                case NativeMethods.HRESULT.SCX_E_NO_PROXY_LINK:
                    throw new CommunicationsException(ExceptionMessages.Communications_NoProxyLink);

                case NativeMethods.HRESULT.SCX_E_INVALID_CLIENT_VERSION:
                    throw new CommunicationsException(ExceptionMessages.Communications_UnsupportedClientVersion);

                case NativeMethods.HRESULT.SCX_E_INVALID_INTERFACE_TYPE:
                    throw new CommunicationsException(ExceptionMessages.Communications_UnsupportedInterface);

                case NativeMethods.HRESULT.RPC_E_SERVERFAULT:
                    throw new CommunicationsException(ExceptionMessages.Communications_ServerThrewException);
            }

            // Any other failure code is reported in hexadecimal; every path of this method throws.
            throw new CommunicationsException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Communications_UnknownStatus, status.ToString("X")));
        }

        /// <summary>
        /// Writes the data to the socket stream.
        /// </summary>
        /// <param name="data">The data.</param>
        private void SendBytes(byte[] data, int size)
        {
            this.secureSocket.Write(data, 0, size);
        }

        /// <summary>
        /// Writes the data to the socket stream.
        /// </summary>
        /// <param name="data">The data.</param>
        private void SendBytes(byte[] data)
        {
            this.secureSocket.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sends an int to the socket.
        /// </summary>
        /// <param name="value">The value.</param>
        private void SendInt32(int value)
        {
            // BitConverter writes the value in the machine's byte order, and every integer on the
            // wire is sent and read this way.
            this.SendBytes(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Sends a uint to the socket.
        /// </summary>
        /// <param name="value">The value.</param>
        private void SendUInt32(uint value)
        {
            this.SendBytes(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Sends the buffer using the appropriate transport (compressed/uncompressed).
        /// </summary>
        private void SendStream()
        {
            // Compression is used only when enabled and the stream, including its four-byte
            // request code, exceeds 250 bytes. Example: a 250-byte stream goes uncompressed and a
            // 251-byte one is compressed.
            if (this.useCompression && Stream.Length > CompressThreshold)
            {
                SendCompressedStream();
            }
            else
            {
                this.SendUncompressedStream();
            }
        }

        /// <summary>
        /// Sends a the contents of a stream with no compression.
        /// </summary>
        private void SendUncompressedStream()
        {
            // send length.
            this.SendInt32((int)this.Stream.Length);

            int bytesRemaining = (int)this.Stream.Length;

            // Starting from position 0, each pass writes at most one chunk and advances the stream
            // by what it wrote until the recorded length is used up.
            while (bytesRemaining != 0)
            {
                int offset;
                byte[] chunk = this.Stream.GetCurrentChunk(out offset);
                var bytesToWrite = Math.Min(ChunkedMemoryStream.ChunkLength, bytesRemaining) - offset;
                this.secureSocket.Write(chunk, offset, bytesToWrite);
                this.Stream.Seek(bytesToWrite, SeekOrigin.Current);
                bytesRemaining -= bytesToWrite;
            }
        }

        /// <summary>
        /// Sends a the contents of a stream using compression.
        /// </summary>
        private void SendCompressedStream()
        {
            // A compressed payload has no overall length field; it is a series of blocks, each
            // preceded by its length with CompressedLengthFlag set, and the receiver stops when
            // the inflater reports the end of the deflate stream.
            var deflater = new ICSharpCode.SharpZipLib.Zip.Compression.Deflater();
            byte[] buffer = new byte[ChunkedMemoryStream.ChunkLength];
            int bytesBuffered = 0;

            int bytesRemaining = (int)this.Stream.Length;

            // Each stream chunk is handed to the deflater in turn, and the output is collected in
            // a buffer one chunk long.
            while (bytesRemaining != 0)
            {
                int offset;
                byte[] chunk = this.Stream.GetCurrentChunk(out offset);
                var bytesRead = Math.Min(ChunkedMemoryStream.ChunkLength, bytesRemaining) - offset;
                deflater.SetInput(chunk, offset, bytesRead);
                this.Stream.Seek(bytesRead, SeekOrigin.Current);
                bytesRemaining -= bytesRead;

                // indicate that no more input is available.
                if (bytesRemaining == 0)
                {
                    // Finish is called only after the last input so the deflater can flush and end
                    // its stream.
                    deflater.Finish();
                }

                // consume output.
                while (bytesRemaining == 0 ? !deflater.IsFinished : !deflater.IsNeedingInput)
                {
                    var bytesOut = deflater.Deflate(buffer, bytesBuffered, buffer.Length - bytesBuffered);
                    bytesBuffered += bytesOut;

                    // A full buffer is sent at once as one block. Example: 2.5 buffers of output
                    // become two full blocks here and one partial block after the loop.
                    if (bytesBuffered == buffer.Length)
                    {
                        // Setting the top bit marks the length as a compressed block;
                        // ReceiveStream tests that bit to choose the decoding path.
                        this.SendInt32(bytesBuffered | unchecked((int)CompressedLengthFlag));
                        this.SendBytes(buffer, bytesBuffered);
                        bytesBuffered = 0;
                    }
                }
            }

            // write final chunk.
            if (bytesBuffered > 0)
            {
                this.SendInt32(bytesBuffered | unchecked((int)CompressedLengthFlag));
                this.SendBytes(buffer, bytesBuffered);
            }
        }

        /// <summary>
        /// Reads a signed integer from the socket stream.
        /// </summary>
        private int ReceiveInt32()
        {
            // The four bytes are decoded with BitConverter in the machine's byte order, matching
            // SendInt32.
            var bytes = new byte[sizeof(int)];
            secureSocket.Read(bytes, 0, bytes.Length);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Reads an unsigned integer from the socket stream.
        /// </summary>
        private uint ReceiveUInt32()
        {
            var bytes = new byte[sizeof(uint)];
            this.secureSocket.Read(bytes, 0, bytes.Length);
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Reads the stream.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods",
            Justification = "The CompressedLengthFlag contains the highest bit to indicate compression")]
        private void ReceiveStream()
        {
            // Received data overwrites Stream from the start, discarding the previous request.
            this.Stream.Seek(0L, SeekOrigin.Begin);

            int length = this.ReceiveInt32();

            // The length is widened for the test, so only the top bit of the 32-bit field matters.
            // Example: 0x80000400 is a compressed block of 0x400 bytes.
            if ((length & CompressedLengthFlag) == CompressedLengthFlag)
            {
                // The mask clears the flag bit, leaving the size of the first compressed block.
                this.ReceiveCompressedStream(length & (int)CompressedLengthMask);
            }
            else
            {
                this.ReceiveUncompressedStream(length);
            }

            // Rewinding leaves the received body ready for Reader and ProcessServerException to
            // read from the start.
            this.Stream.Seek(0L, SeekOrigin.Begin);
        }

        /// <summary>
        ///Reads an uncompressed stream.
        /// </summary>
        private void ReceiveUncompressedStream(int length)
        {
            // grow the stream as the data arrives.
            this.Stream.SetLength(0L);

            // Data is read straight into the stream's chunks; each pass fills at most the space
            // left in the current chunk, then the length grows and the position advances by the
            // same amount.
            int bytesRemaining = length;

            while (bytesRemaining != 0)
            {
                int offset;
                byte[] buffer = this.Stream.GetCurrentChunk(out offset);
                var bytesToRead = Math.Min(bytesRemaining, ChunkedMemoryStream.ChunkLength - offset);
                this.secureSocket.Read(buffer, offset, bytesToRead);
                this.Stream.SetLength(this.Stream.Length + bytesToRead);
                Stream.Seek(bytesToRead, SeekOrigin.Current);
                bytesRemaining -= bytesToRead;
            }
        }

        /// <summary>
        ///Reads a compressed stream.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods",
            Justification = "The CompressedLengthFlag contains the highest bit to indicate compression")]
        private void ReceiveCompressedStream(int length)
        {
            // Output starts from an empty stream and grows as the inflater fills chunks.
            Stream.SetLength(0L);
            var inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater();
            var buffer = new byte[ChunkedMemoryStream.ChunkLength];

            // Each outer pass consumes one compressed block; after a block the loop either stops
            // at the end of the deflate stream or reads the next block header.
            while (true)
            {
                // feed input to the inflater.
                int bytesRemaining = length;

                // Each block is read in pieces of at most one chunk and fed to the inflater.
                while (bytesRemaining != 0)
                {
                    var bytesToFeed = Math.Min(bytesRemaining, buffer.Length);
                    this.secureSocket.Read(buffer, 0, bytesToFeed);
                    bytesRemaining -= bytesToFeed;

                    // Bytes that arrive after the deflate stream has ended are still read off the
                    // socket, which keeps the connection aligned for the CRC and the next message,
                    // but they are not inflated.
                    if (inflater.IsFinished)
                    {
                        continue;
                    }

                    inflater.SetInput(buffer, 0, bytesToFeed);

                    // Inflates into the free space of the current chunk repeatedly, extending the
                    // length and moving to the end after each call, until the inflater produces
                    // nothing more from this input.
                    while (true)
                    {
                        int offset;
                        var bytes = Stream.GetCurrentChunk(out offset);
                        var bytesToRead = (ChunkedMemoryStream.ChunkLength - offset);
                        var bytesRead = inflater.Inflate(bytes, offset, bytesToRead);

                        if (bytesRead == 0)
                        {
                            break;
                        }

                        // update stream length and seek to end.
                        this.Stream.SetLength(this.Stream.Length + bytesRead);
                        this.Stream.Seek(0L, SeekOrigin.End);
                    }
                }

                // A finished inflater means the whole payload has been decoded; otherwise another
                // block header follows.
                if (inflater.IsFinished)
                {
                    break;
                }

                // inflater needs more data.
                length = (int)(ReceiveInt32() & CompressedLengthMask);
            }
        }

        #endregion Methods.
    }
}
