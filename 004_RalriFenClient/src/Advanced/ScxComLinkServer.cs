using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalriFen.Logging;
using RalriFen.Util;
using NLog;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Provides access to the server functionality.
    /// </summary>
    /// <include file='IServerDocumentation.xml' path='//*[(@name="Type")]'/>
    internal class ScxComLinkServer : ScxComLink, IServer, IDatabaseMetadata, IObjectHierarchy, IObjectConfiguration, IOfflineObjects, IDataSource, ISecurity, IAreaHierarchy, IDisposable, ITest
    {
        #region Fields

        private static readonly Logger log = LogManager.GetLogger("Link.Server");

        // Placeholder key material.
        private static readonly byte[] passwordData = new byte[64];

        // Placeholder key material.
        private static readonly byte[] nonceHashData = new byte[64];

        /// <summary>
        /// Numeric values relating to various sizes and lengths.
        /// Defined here for readability.
        /// </summary>
        private const int SecureMacSize = 20;
        /// <summary>
        /// Per direction, one MAC key, one cipher key and one IV use 20 + 32 + 16 = 68 bytes, and
        /// both directions take 136 bytes of key block.
        /// </summary>
        private const int SecureKeySize = 32;
        private const int SecureIVSize = 16;
        /// <summary>
        /// This is the size of both the client nonce generated locally and the server nonce read
        /// back.
        /// </summary>
        private const int HmacHashNonceSize = 32;

        /// <summary>
        /// The certificate exchanged by the two peers.
        /// Undefined if the client is not in a secure session.
        /// </summary>
        private X509Certificate2 certificate;
        #endregion

        #region Private Types

        /// <summary>
        /// Strength of a password, based on the kinds of characters it contains.
        /// </summary>
        private enum PasswordStrength
        {
            /// <summary>
            /// These values are sent to the server as a single byte by ChangePassword, so they are
            /// part of the request format.
            /// </summary>
            Weak = 0,
            Medium = 1,
            Strong = 2,
            VeryStrong = 3,
        }
        #endregion

        #region Constructors - to Connect & Disconnect
        /// <summary>
        /// Initializes a new instance of the RalriFen.Client.Advanced.ScxComLinkServer class.
        /// </summary>
        /// <param name="node">The node containing the server to connect to.</param>
        /// <param name="clientName">Name for the client.</param>
        public ScxComLinkServer(ServerNode node, string clientName)
            : base(node, clientName)
        {
            LogHelper.LogInfo( this, "ScxComLinkServer created for client '{0}', connecting to {1}:{2}", clientName, node.HostName, node.Port );
        }
        #endregion

        #region Private Properties

        protected override Logger Log
        {
            get { return log; }
        }
        #endregion

        #region Internal Methods - Link & Advise Lifecycle

        /// <summary>
        /// Connect the link with advice.
        /// </summary>
        /// <param name="isManagerLink">True if the link should be connected as a manager.</param>
        public void Connect( bool isManagerLink )
        {
            Connect( isManagerLink ? LinkType.ScxManager : LinkType.Scx );
        }

        /// <summary>
        /// Called if an event is received.
        /// </summary>
        /// <param name="eventCode">The event code.</param>
        /// <param name="reader">Reader.</param>
        protected override void OnEventReceived( int eventCode, ScxComReader reader )
        {
            LogHelper.LogInfo( this, "Event received - eventCode = {0}", eventCode );
            // Codes not listed are logged and otherwise ignored, and their payload is left unread.
            switch ( eventCode )
            {
                case ServerEventCode.Shutdown:
                    OnShutdown();
                    break;

                case ServerEventCode.StateChanged:
                    OnStateChanged( reader );
                    break;

                case ServerEventCode.ObjectCreated:
                case ServerEventCode.ObjectModified:
                case ServerEventCode.ObjectDeleted:
                case ServerEventCode.ObjectRenamed:
                    OnObjectUpdated( eventCode, reader );
                    break;
                case ServerEventCode.PropertyUpdated:
                    OnPropertyUpdated( reader );
                    break;
                case ServerEventCode.TagsChanged:
                    OnTagsChanged( reader );
                    break;
            }
        }
        #endregion

        #region Private Methods - Events
        /// <summary>
        /// Called to handle ObjectCreated, ObjectModified, ObjectDeleted and ObjectRenamed events.
        /// </summary>
        /// <param name="eventCode">The event code.</param>
        /// <param name="reader">Reader.</param>
        private void OnObjectUpdated( int eventCode, ScxComReader reader )
        {
            EventHandler<ObjectUpdateEventArgs> handler = this.ObjectUpdated;
            // With no subscriber the method returns before reading the payload. When read, the
            // fields come as class name, id, name.
            if ( handler == null )
                return;

            string className = reader.ReadString();
            ObjectId objectId = (ObjectId)reader.ReadInt32();
            string objectName = reader.ReadString();

            switch ( eventCode )
            {
                case ServerEventCode.ObjectCreated:
                    handler( this, new ObjectUpdateEventArgs( ObjectUpdateType.Created, objectId, objectName, className ) );
                    break;

                case ServerEventCode.ObjectModified:
                    handler( this, new ObjectUpdateEventArgs( ObjectUpdateType.Modified, objectId, objectName, className ) );
                    break;

                case ServerEventCode.ObjectDeleted:
                    handler( this, new ObjectUpdateEventArgs( ObjectUpdateType.Deleted, objectId, objectName, className ) );
                    break;

                case ServerEventCode.ObjectRenamed:
                    handler( this, new ObjectUpdateEventArgs( ObjectUpdateType.Renamed, objectId, objectName, className ) );
                    break;
            }
        }

        /// <summary>
        /// Called to handle the ServerShutdown event.
        /// </summary>
        private void OnShutdown()
        {
            EventHandler handler = this.ServerShutdown;
            if ( handler == null )
                return;

            handler( this, new EventArgs() );
        }

        /// <summary>
        /// Called to handle the StateCahnged event.
        /// </summary>
        /// <param name="reader">Reader.</param>
        private void OnStateChanged( ScxComReader reader )
        {
            EventHandler<StateChangeEventArgs> handler = this.StateChanged;
            if ( handler == null )
                return;

            handler( this, new StateChangeEventArgs( reader.ReadServerStateDetails() ) );
        }

        /// <summary>
        /// Called to handle the PropertyUpdated event.
        /// </summary>
        /// <param name="reader">Reader.</param>
        private void OnPropertyUpdated( ScxComReader reader )
        {
            EventHandler<PropertyUpdateEventArgs> handler = this.PropertyUpdated;
            if ( handler == null )
                return;

            // One args instance is refilled and raised for every entry, so a handler must copy any
            // field it keeps after returning.
            PropertyUpdateEventArgs e = new PropertyUpdateEventArgs();

            // A count of zero raises no events.
            int updateCount = reader.ReadInt32();
            for ( int ctr = 0; ctr < updateCount; ctr++ )
            {
                e.ObjectId = (ObjectId)reader.ReadInt32();
                e.Property = reader.ReadString();
                e.PreviousValue = reader.ReadVariant();
                e.CurrentValue = reader.ReadVariant();

                handler( this, e );
            }
        }

        /// <summary>
        /// Called to handle the TagsChanged event.
        /// </summary>
        /// <param name="reader">Reader.</param>
        private void OnTagsChanged( ScxComReader reader )
        {
            EventHandler<TagsUpdatedEventArgs> handler = this.TagsUpdated;
            if ( handler == null )
                return;

            // The elements are filled in place, which works only while TagUpdate is a value type.
            // All updates are delivered in a single event.
            TagUpdate[] updates = new TagUpdate[reader.ReadInt32()];
            for ( int ctr = 0; ctr < updates.Length; ctr++ )
            {
                updates[ctr].Id = reader.ReadInt32();
                updates[ctr].Status = reader.ReadString();
                updates[ctr].Value = reader.ReadVariant();
            }

            handler( this, new TagsUpdatedEventArgs( updates ) );
        }
        #endregion

        #region Private Methods - Helpers
        /// <summary>
        /// Send the import request to the server & prepare the results.
        /// </summary>
        /// <param name="parentId">The id of the parent object, if any, to place the deserialized config inside.</param>
        /// <param name="stream">Stream containing config.</param>
        /// <param name="length">Length of the stream to process.</param>
        /// <param name="options">Import options to use.</param>
        /// <param name="warnings">An array of warnings generated during the deserialization.</param>
        /// <returns>Details of the new object created by the import or the instance that was updated.</returns>
        private ObjectDetails InternalImportConfig( ObjectId parentId, Stream stream, int length, ImportOptions options, out Warning[] warnings )
        {
            LogHelper.LogInfo( this, "ImportConfiguration( [IN] parentId = {0}, length = {1}, options = {2} )", parentId, length, options );

            // Every request follows the same pattern: Reset, write the arguments in the order the
            // server reads them, SendRequest, then read the reply in the server's order. Reader
            // and writer belong to the link, so nothing else may be written or read in between.
            Client.Reset();
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( (int)options );
            // The whole length is read from the stream's current position. The caller decides
            // where that is.
            Client.Writer.Write( stream, length );
            Client.SendRequest( ServerMethodCode.ImportConfig );

            ObjectDetails newObject = Client.Reader.ReadObjectDetails();
            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "ImportConfiguration( [OUT] newObject.Id = {0}, newObject.FullName = '{1}', warnings.Length = {2} )", newObject.Id, newObject.FullName, warnings.Length );
            return newObject;
        }

        /// <summary>
        /// Work out if we will request a nonce from the server.
        /// </summary>
        /// <returns>True if we will.</returns>
        private bool UseNonce()
        {
            // A nonce is used only outside a secure session. Minor and Build are each compared
            // separately against their thresholds.
            if ( ( !Client.IsSecureSession ) && ( PeerVersion.Minor >= 69 ) && ( PeerVersion.Build >= 4002 ) )
                return true;

            return false;
        }

        /// <summary>
        /// Work out if we will use a secure session with the server.
        /// </summary>
        /// <returns>True if we will.</returns>
        private bool UseSecureSession()
        {
            // Minor and Build are each compared separately, so both must reach their thresholds.
            if ( ( PeerVersion.Minor >= 69 ) && ( PeerVersion.Build >= 3721 ) )
                return true;

            return false;
        }

        /// <summary>
        /// Transforms a password into the form expected by the server.
        /// </summary>
        /// <param name="password">The password to transform.</param>
        /// <returns>The transformed password, or the empty string if the password is empty.</returns>
        private static string EncryptPassword( string password )
        {
            // An empty password is returned unchanged, so it goes to the server as an empty string
            // rather than a digest.
            if ( password.Length == 0 )
                return password;

            // The UTF-16LE bytes of the password are appended after passwordData. For "abc" that
            // is 6 bytes, so the hashed input is 64 + 6 = 70 bytes.
            byte[] passwordBytes = Encoding.Unicode.GetBytes( password );
            byte[] data = new byte[passwordData.Length + passwordBytes.Length];
            Array.Copy( passwordData, data, passwordData.Length );
            Array.Copy( passwordBytes, 0, data, passwordData.Length, passwordBytes.Length );

            MD5 md5 = new MD5() { Value = data };
            // The server compares the Base64 text of the fingerprint, not the raw bytes.
            return Convert.ToBase64String( md5.FingerPrintAsBytes );
        }

        /// <summary>
        /// Hashes a transformed password with both nonces and the user name.
        /// </summary>
        /// <param name="nonce1">The server's nonce.</param>
        /// <param name="nonce2">The client's nonce.</param>
        /// <param name="username">The user name.</param>
        /// <param name="password">The transformed password.</param>
        /// <returns>The resulting hash.</returns>
        private static byte[] HmacHashPassword( byte[] nonce1, byte[] nonce2, string username, string password )
        {
            // HMAC-SHA1 keyed with nonceHashData over server nonce, client nonce, UTF-16 user name
            // and UTF-16 transformed password, in that order. The server must hash the same bytes
            // in the same order, so neither the order nor the encoding can change. The result is
            // 20 bytes.
            var hmac = new HMACSHA1( nonceHashData );
            hmac.TransformBlock( nonce1, 0, nonce1.Length, nonce1, 0 );
            hmac.TransformBlock( nonce2, 0, nonce2.Length, nonce2, 0 );

            byte[] usernameBytes = Encoding.Unicode.GetBytes( username );
            hmac.TransformBlock( usernameBytes, 0, usernameBytes.Length, usernameBytes, 0 );

            byte[] passwordBytes = Encoding.Unicode.GetBytes( password );
            // An empty transformed password still finalises the hash with a zero-length block.
            hmac.TransformFinalBlock( passwordBytes, 0, passwordBytes.Length );

            return hmac.Hash;
        }

        /// <summary>
        /// Rates a password by the kinds of characters it contains.
        /// </summary>
        /// <param name="password">The password to rate.</param>
        /// <returns>The strength of the password.</returns>
        private static PasswordStrength GetPasswordStrength( string password )
        {
            bool hasLower = false;
            bool hasUpper = false;
            bool hasDigit = false;
            bool hasOther = false;

            foreach ( char c in password )
            {
                // Each char counts toward the first class it matches only. Spaces, punctuation and
                // symbols all count as other.
                if ( char.IsLower( c ) )
                    hasLower = true;
                else if ( char.IsUpper( c ) )
                    hasUpper = true;
                else if ( char.IsDigit( c ) )
                    hasDigit = true;
                else
                    hasOther = true;
            }

            // Lower and upper case are both needed for anything above Weak. "password" and
            // "password1!" are Weak, "Password" is Medium, "Password1" is Strong, "Password1!" is
            // VeryStrong, and an empty string is Weak.
            if ( hasLower && hasUpper )
            {
                if ( hasDigit )
                {
                    if ( hasOther )
                        return PasswordStrength.VeryStrong;
                    return PasswordStrength.Strong;
                }
                return PasswordStrength.Medium;
            }

            return PasswordStrength.Weak;
        }

        /// <summary>
        /// Generates pseudo-random data from a secret, a label and a seed.
        /// </summary>
        /// <param name="secret">The secret.</param>
        /// <param name="label">The label.</param>
        /// <param name="seed">The seed.</param>
        /// <param name="lengthRequired">The number of bytes to generate.</param>
        /// <returns>The generated data.</returns>
        private static byte[] GeneratePrf( byte[] secret, string label, byte[] seed, int lengthRequired )
        {
            // The secret must be at most 128 bytes and of even length. Both session secrets are 48
            // bytes.
            if ( secret.Length > 128 )
                throw new ArgumentException( "Data must be 128 bytes long or less", "secret" );
            if ( secret.Length % 2 != 0 )
                throw new ArgumentException( "Data must be an even number of bytes", "secret" );

            // Split the secret into two halves.
            int halfLength = ( secret.Length + 1 ) / 2;
            // With an even length, (Length + 1) / 2 is exactly half, so the halves never overlap.
            // For a 48-byte secret, bytes 0–23 feed the MD5 stream and bytes 24–47 feed the SHA-1
            // stream.
            byte[] md5Secret = new byte[halfLength];
            byte[] sha1Secret = new byte[halfLength];
            Buffer.BlockCopy( secret, 0, md5Secret, 0, halfLength );
            Buffer.BlockCopy( secret, secret.Length - halfLength, sha1Secret, 0, halfLength );

            // Combine the label and the seed.
            byte[] labelBytes = Encoding.ASCII.GetBytes( label );
            // The label bytes come first, then the seed. Encoding.ASCII yields one byte per char,
            // so label.Length equals labelBytes.Length here.
            byte[] labelSeed = new byte[label.Length + seed.Length];
            Buffer.BlockCopy( labelBytes, 0, labelSeed, 0, label.Length );
            Buffer.BlockCopy( seed, 0, labelSeed, labelBytes.Length, seed.Length );

            // Each generator returns whole hashes, which can be more than lengthRequired, and only
            // the first lengthRequired bytes are combined. For 136 bytes, MD5 gives 9 × 16 = 144
            // and SHA-1 gives 7 × 20 = 140. For 48 bytes, they give 48 and 60.
            byte[] md5Data = GenerateMd5Prf( md5Secret, labelSeed, lengthRequired );
            byte[] sha1Data = GenerateSha1Prf( sha1Secret, labelSeed, lengthRequired );

            byte[] result = new byte[lengthRequired];
            // The result is the two streams XORed byte by byte. A lengthRequired of 0 gives an
            // empty array.
            for ( int ctr = 0; ctr != lengthRequired; ctr++ )
                result[ctr] = (byte)( md5Data[ctr] ^ sha1Data[ctr] );

            return result;
        }

        /// <summary>
        /// Generates pseudo-random data using HMAC-MD5.
        /// </summary>
        /// <param name="secret">The secret.</param>
        /// <param name="seed">The seed.</param>
        /// <param name="lengthRequired">The minimum number of bytes to generate.</param>
        /// <returns>The generated data, rounded up to a whole number of hashes.</returns>
        private static byte[] GenerateMd5Prf( byte[] secret, byte[] seed, int lengthRequired )
        {
            const int hashSize = 16;

            // The chain starts as the seed and is rehashed once per block before that block's
            // output is made.
            byte[] chain = seed;
            // This is the ceiling of lengthRequired / 16. For example, 48 gives 3 blocks and 136
            // gives 9.
            int blockCount = ( lengthRequired + hashSize - 1 ) / hashSize;
            byte[] result = new byte[blockCount * hashSize];
            int offset = 0;

            for ( int ctr = 0; ctr != blockCount; ctr++ )
            {
                // Each step computes chain = HMAC-MD5(secret, previous chain).
                chain = new HMACMD5( secret ).ComputeHash( chain );

                // The output block is HMAC-MD5(secret, chain followed by seed). TransformBlock
                // with the input buffer also given as output just copies the bytes over
                // themselves.
                var hmac = new HMACMD5( secret );
                hmac.TransformBlock( chain, 0, chain.Length, chain, 0 );
                hmac.TransformFinalBlock( seed, 0, seed.Length );

                Buffer.BlockCopy( hmac.Hash, 0, result, offset, hmac.Hash.Length );
                offset += hmac.Hash.Length;
            }

            return result;
        }

        /// <summary>
        /// Generates pseudo-random data using HMAC-SHA1.
        /// </summary>
        /// <param name="secret">The secret.</param>
        /// <param name="seed">The seed.</param>
        /// <param name="lengthRequired">The minimum number of bytes to generate.</param>
        /// <returns>The generated data, rounded up to a whole number of hashes.</returns>
        private static byte[] GenerateSha1Prf( byte[] secret, byte[] seed, int lengthRequired )
        {
            const int hashSize = 20;

            byte[] chain = seed;
            // This is the ceiling of lengthRequired / 20. For example, 48 gives 3 blocks (60
            // bytes) and 136 gives 7 (140 bytes).
            int blockCount = ( lengthRequired + hashSize - 1 ) / hashSize;
            byte[] result = new byte[blockCount * hashSize];
            int offset = 0;

            for ( int ctr = 0; ctr != blockCount; ctr++ )
            {
                // Each step computes chain = HMAC-SHA1(secret, previous chain). The output block
                // below is HMAC-SHA1(secret, chain followed by seed).
                chain = new HMACSHA1( secret ).ComputeHash( chain );

                var hmac = new HMACSHA1( secret );
                hmac.TransformBlock( chain, 0, chain.Length, chain, 0 );
                hmac.TransformFinalBlock( seed, 0, seed.Length );

                Buffer.BlockCopy( hmac.Hash, 0, result, offset, hmac.Hash.Length );
                offset += hmac.Hash.Length;
            }

            return result;
        }
        #endregion

        #region IServer Members

        /// <summary>
        /// An event handler notified when the server is being shut down.
        /// </summary>
        public event EventHandler ServerShutdown;

        /// <summary>
        /// An event handler notified when the server state is changing
        /// </summary>
        public event EventHandler<StateChangeEventArgs> StateChanged;

        /// <summary>
        /// Gets the version of the server.
        /// </summary>
        public VersionNumber PeerVersion
        {
            get
            {
                if ( Client == null )
                    return VersionNumber.CurrentVersion; // would cause a disposed exception always anyway.
                return Client.PeerVersion;
            }
        }

        /// <summary>
        /// Configure this client to be advised of server state changes. The
        /// ServerStateChanged event will be raised any time the server state changes.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <remarks>
        /// <seealso cref="StateChanged"/>
        /// <seealso cref="UnadviseStateChange"/>
        /// </remarks>
        public void AdviseStateChange()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "AdviseStateChange( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.AdviseStateChange );

            LogHelper.LogInfo( this, "AdviseStateChange( [OUT] )" );

            // Advice starts only after the server has accepted the request. If SendRequest throws,
            // Advise is not called.
            Advise();
        }

        /// <summary>
        /// Unadvise any previous call to StateChangeAdvise. Once called, the ServerStateChanged
        /// event will no longer be raised.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <remarks>
        /// <seealso cref="StateChanged"/>
        /// <seealso cref="AdviseStateChange"/>
        /// </remarks>
        public void UnadviseStateChange()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "UnadviseStateChange( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.UnadviseStateChange );

            LogHelper.LogInfo( this, "UnadviseStateChange( [OUT] )" );

            // This is called whatever the server replies, unlike UnadvisePropertyUpdates and
            // RemoveTags, which check a reply flag.
            Unadvise();
        }

        /// <summary>
        /// Gets a value indicating the current state of the server.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        public ServerStateDetails GetServerState()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetServerState( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.GetServerState );

            ServerStateDetails state = Client.Reader.ReadServerStateDetails();

            LogHelper.LogInfo( this, "GetServerState( [OUT] state.State = {0}, state.StateDescription = '{1}' )", state.State, state.StateDescription );

            return state;
        }

        /// <summary>
        /// Poll the server for updates.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public void Poll()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            Client.Reset();
            Client.SendRequest( CommonMethodCode.Poll );
        }

        /// <summary>
        /// Establish a secure session.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">The session is already
        /// secure.</exception>
        public void StartSecureSession()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // A second call while already secure always throws. The LogOn and Validate retries
            // rely on this, because they start a session only after the server refuses the plain
            // request.
            if ( Client.IsSecureSession )
                throw new InvalidOperationException( ExceptionMessages.InvalidOperation_SessionAlreadySecure );

            LogHelper.LogInfo( this, "StartSecureSession( [IN] )" );

            // Request the server's public key.
            Client.Reset();
            // The reply holds a 32-byte server nonce followed by a length-prefixed certificate.
            // Both are read before the next Reset, which starts a new request.
            Client.SendRequest( CommonMethodCode.InitSecureSession );

            byte[] serverNonce1 = new byte[32];
            Client.Reader.Read( serverNonce1, 0, 32 );

            int size = Client.Reader.ReadInt32();
            byte[] data = new byte[size];
            Client.Reader.Read( data, 0, size );
            certificate = new X509Certificate2( data );

            // Establish the pre-master secret.
            Client.Reset();
            // The Reset above opens the request that is committed as StartSecureSession below. Its
            // body is the encrypted pre-master secret, then the client nonce.
            var rnd = new RNGCryptoServiceProvider();

            // 48 bytes is even and at most 128, as GeneratePrf requires, so it splits into two
            // 24-byte halves.
            byte[] preMasterSecret = new byte[48];
            rnd.GetBytes( preMasterSecret );

            // Encrypt the pre-master secret with the server's public key.
            var rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
            // The cast above succeeds only for a certificate with an RSA key and throws
            // InvalidCastException otherwise. Passing false selects PKCS#1 v1.5 padding rather
            // than OAEP, and the server must decrypt with that padding.
            byte[] encryptedPreMasterSecret = rsa.Encrypt( preMasterSecret, false );
            Client.Writer.Write( encryptedPreMasterSecret );

            byte[] clientNonce2 = new byte[32];
            rnd.GetBytes( clientNonce2 );
            Client.Writer.Write( clientNonce2 );

            // Generate the seed to our PRF function.
            byte[] seed = new byte[serverNonce1.Length + clientNonce2.Length];
            // The seed is the client nonce followed by the server nonce, 64 bytes in all, and the
            // server must join them in the same order. Both copies use serverNonce1.Length as
            // count and offset, so the two nonces must stay the same length (32 bytes each).
            Buffer.BlockCopy( clientNonce2, 0, seed, 0, serverNonce1.Length );
            Buffer.BlockCopy( serverNonce1, 0, seed, serverNonce1.Length, clientNonce2.Length );

            // Generate the master secret.
            byte[] masterSecret = GeneratePrf( preMasterSecret, "RalriFen master secret",
                                                         seed, 48 );
            // Generate the encryption/hash keys.
            byte[] buffer = GeneratePrf( masterSecret, "RalriFen key expansion", seed,
                                                   2 * (SecureMacSize + SecureKeySize + SecureIVSize) );

            // Partition the key sets.
            int i = 0;
            // Key block layout, 2 × (20 + 32 + 16) = 136 bytes: client MAC 0–19, server MAC 20–39,
            // client key 40–71, server key 72–103, client IV 104–119, server IV 120–135. The
            // server slices the same block in the same order, so moving any slice breaks the
            // session keys.
            var clientMacKey = new byte[SecureMacSize];
            Buffer.BlockCopy( buffer, i, clientMacKey, 0, SecureMacSize );
            i += SecureMacSize;

            var serverMacKey = new byte[SecureMacSize];
            Buffer.BlockCopy( buffer, i, serverMacKey, 0, SecureMacSize );
            i += SecureMacSize;

            var clientKey = new byte[SecureKeySize];
            Buffer.BlockCopy( buffer, i, clientKey, 0, SecureKeySize );
            i += SecureKeySize;

            var serverKey = new byte[SecureKeySize];
            Buffer.BlockCopy( buffer, i, serverKey, 0, SecureKeySize );
            i += SecureKeySize;

            var clientIV = new byte[SecureIVSize];
            Buffer.BlockCopy( buffer, i, clientIV, 0, SecureIVSize );
            i += SecureIVSize;

            var serverIV = new byte[SecureIVSize];
            // After this last slice the commit request is sent while the link is still
            // unprotected, and only then is the link switched. Client.StartSecureSession takes
            // each server value ahead of its client counterpart.
            Buffer.BlockCopy( buffer, i, serverIV, 0, SecureIVSize );

            // Commit the client to secure mode.
            Client.SendRequest( CommonMethodCode.StartSecureSession );

            // Start the secure session personality.
            Client.StartSecureSession( serverMacKey, clientMacKey,
                                       serverKey, clientKey,
                                       serverIV, clientIV );

            LogHelper.LogInfo( this, "StartSecureSession( [OUT] )" );
        }

        /// <summary>
        /// Terminate the current secure session.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.InvalidOperationException">The server's state is not currently
        /// secure.</exception>
        /// <remarks>
        /// <seealso cref="StartSecureSession"/>
        /// </remarks>
        public void EndSecureSession()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            if ( !Client.IsSecureSession )
                throw new InvalidOperationException( ExceptionMessages.InvalidOperation_SessionNotSecure );

            LogHelper.LogInfo( this, "EndSecureSession( [IN] )" );

            // Request that the secure session be ended.
            Client.Reset();
            // This is sent before Client.EndSecureSession, so the request still travels inside the
            // secure session. If it throws, the link stays in secure mode.
            Client.SendRequest( CommonMethodCode.EndSecureSession );

            // End the secure session.
            Client.EndSecureSession();

            LogHelper.LogInfo( this, "EndSecureSession( [OUT] )" );
        }

        /// <summary>
        /// Checks for support of the specified database feature by the server.
        /// </summary>
        /// <param name="features">The feature, or features, to check for.</param>
        /// <returns>True if all the specified features are supported.</returns>
        public bool SupportsFeatures( DatabaseFeatures features )
        {
            // Every requested bit must be present. Passing no features always returns true.
            return (Features & features) == features;
        }

        /// <summary>
        /// Gets details about a class.
        /// </summary>
        /// <param name="className">The name of the class to retrieve details about.</param>
        /// <returns>Details of the specified class.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.ClassNotFoundException">The specified class
        /// could not be found.</exception>
        public ClassMetadata GetClass( string className )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( className == null )
                throw new ArgumentNullException( "className" );

            LogHelper.LogInfo( this, "GetClass( [IN] className = '{0}' )", className );

            Client.Reset();
            // GetClassMetadata takes a counted list, so a single class is sent as a list of one.
            Client.Writer.Write( 1 );
            Client.Writer.Write( className );
            Client.SendRequest( ServerMethodCode.GetClassMetadata );

            ClassMetadata classMetadata = Client.Reader.ReadClassMetadata();

            LogHelper.LogInfo( this, "GetClass( [OUT] )" );

            return classMetadata;
        }

        /// <summary>
        /// Gets the details about the specified classes.
        /// </summary>
        /// <param name="classNames">The names of the classes to retrieve details about.</param>
        /// <returns>An array containing the details of the specified classes, in the same
        /// order as they appeared in classNames.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.ServerException">One or more of the specified
        /// classes could not be found -- no data is returned for any classes when this exception
        /// is raised.</exception>
        public ClassMetadata[] GetClasses( params string[] classNames )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( classNames == null )
                throw new ArgumentNullException( "classNames" );

            if ( Array.IndexOf( classNames, null ) != -1 )
                throw new ArgumentNullException( "classNames", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            // An empty list returns at once without a round trip. FindObjects and
            // AdviseObjectUpdates reject an empty list instead.
            if ( classNames.Length == 0 )
                return new ClassMetadata[] { };

            LogHelper.LogInfo( this, "GetClasses( [IN] classNames.Length = {0} )", classNames.Length );

            Client.Reset();
            Client.Writer.Write( classNames.Length );
            foreach ( string className in classNames )
                Client.Writer.Write( className );
            Client.SendRequest( ServerMethodCode.GetClassMetadata );

            // The server answers one entry per name, in request order, so exactly
            // classNames.Length entries are read.
            ClassMetadata[] classes = new ClassMetadata[classNames.Length];
            for ( int ctr = 0; ctr < classes.Length; ctr++ )
                classes[ctr] = Client.Reader.ReadClassMetadata();

            LogHelper.LogInfo( this, "GetClasses( [OUT] )" );

            // The HMAC binds the user name passed in here, and the server must receive the same
            // name for the hash to match.
            return classes;
        }

        /// <summary>
        /// Lists the classes derived from the specified base class.
        /// </summary>
        /// <param name="baseClassName">The name of the base class to list the previously defined classes
        /// derived from. Specify <see cref="string.Empty"/> for this parameter to return the base class of
        /// all classes.</param>
        /// <returns>An array containing the details of the specified baseClass derived classes.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        public ClassMetadata[] ListClasses( string baseClassName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( baseClassName == null )
                throw new ArgumentNullException( "baseClassName" );

            LogHelper.LogInfo( this, "ListClasses( [IN] baseClassName = '{0}' )", baseClassName );

            Client.Reset();
            Client.Writer.Write( baseClassName );
            Client.SendRequest( ServerMethodCode.ListClassMetadata );

            ClassMetadata[] classes = new ClassMetadata[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < classes.Length; ctr++ )
                classes[ctr] = Client.Reader.ReadClassMetadata();

            LogHelper.LogInfo( this, "ListClasses( [OUT] classes.Length = {0} )", classes.Length );

            return classes;
        }

        /// <summary>
        /// Gets the details of the severities configured in the database.
        /// </summary>
        /// <returns>An array of details of the available severities.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public Severity[] GetSeverities()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetSeverities( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.GetSeverities );

            Severity[] severities = new Severity[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < severities.Length; ctr++ )
                severities[ctr] = Client.Reader.ReadSeverity();

            LogHelper.LogInfo( this, "GetSeverities( [OUT] severities.Length = {0} )", severities.Length );

            return severities;
        }

        /// <summary>
        /// Gets details of the query definition objecs in the database.
        /// </summary>
        /// <returns>An array of query details.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public QueryDetails[] ListQueries()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "ListQueries( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.ListQueries );

            Int32 count = Client.Reader.ReadInt32();
            var queries = new QueryDetails[count];
            for ( int ctr = 0; ctr < count; ctr++ )
                queries[ctr] = Client.Reader.ReadQueryDetails( false );

            LogHelper.LogInfo( this, "ListQueries( [OUT] QueryDetails.Length = {0} )", queries.Length );

            return queries;
        }

        /// <summary>
        /// An event handler notified when an object in the database is updated.
        /// </summary>
        public event EventHandler<ObjectUpdateEventArgs> ObjectUpdated;

        /// <summary>
        /// Gets details about the object with the specified id.
        /// </summary>
        /// <param name="objectId">The id of the object to retrieve details about.</param>
        /// <returns>Details of the specified object, or null if no object with the specified
        /// id exists.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public ObjectDetails LookupObject( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "LookupObject( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.LookupObject );

            // A leading flag tells whether details follow. When it is false, nothing more is read.
            if ( !Client.Reader.ReadBoolean() )
            {
                LogHelper.LogInfo( this, "LookupObject( [OUT] *** Object not found *** )" );
                return null;
            }
            ObjectDetails result = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "LookupObject( [OUT] object.FullName = '{0}' )", result.FullName );

            return result;
        }

        /// <summary>
        /// Gets the details about the object with the specified name.
        /// </summary>
        /// <param name="objectName">The full name of the object to retrieve details about (e.g. root.placeholder4.AlarmPoint1).</param>
        /// <returns>Details of the specified object, or null if no object with the specified
        /// name exists.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">objectName is null.</exception>
        public ObjectDetails FindObject( string objectName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objectName == null )
                throw new ArgumentNullException( "objectName" );

            LogHelper.LogInfo( this, "FindObject( [IN] objectName = '{0}' )", objectName );

            Client.Reset();
            Client.Writer.Write( objectName );
            Client.SendRequest( ServerMethodCode.FindObject );

            if ( !Client.Reader.ReadBoolean() )
            {
                LogHelper.LogInfo( this, "FindObject( [OUT] *** Object not found *** )" );
                return null;
            }
            ObjectDetails result = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "FindObject( [OUT] object.Id = {0} )", result.Id );

            return result;
        }

        /// <summary>
        /// Gets the details about the objects with the specified names.
        /// </summary>
        /// <param name="objectNames">The full names of the objects to retrieve details about (e.g. root.placeholder4.AlarmPoint1).</param>
        /// <returns>An array containing the details of the specified objects, in the same
        /// order as they appeared in objectNames. If an item within the array is set to
        /// null, the object with that name does not exist.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">objectNames is null.</exception>
        public ObjectDetails[] FindObjects( params string[] objectNames )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objectNames == null )
                throw new ArgumentNullException( "objectNames" );
            if ( objectNames.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "objectNames" );
            if ( Array.IndexOf( objectNames, null ) != -1 )
                throw new ArgumentNullException( "objectNames", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            LogHelper.LogInfo( this, "FindObjects( [IN] objectNames.Length = {0} )", objectNames.Length );

            Client.Reset();
            Client.Writer.Write( objectNames.Length );
            foreach ( string objectName in objectNames )
                Client.Writer.Write( objectName );
            Client.SendRequest( ServerMethodCode.FindObjects );

            var result = new ObjectDetails[objectNames.Length];
            // Each entry has its own presence flag. Missing objects leave null at their index, so
            // the result stays aligned with objectNames.
            for ( int ctr = 0; ctr < objectNames.Length; ctr++ )
                if ( Client.Reader.ReadBoolean() )
                    result[ctr] = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "FindObjects( [OUT] )" );

            return result;
        }

        /// <summary>
        /// Gets the details of objects matching the specified constraints.
        /// </summary>
        /// <param name="className">The name of the class objects must be either of, or derived from, to be included.
        /// Specify an empty string to return objects that are instances of any class.</param>
        /// <param name="objectNamePattern">The pattern objects names must contain to be included. Specify an empty string
        /// to include objects that have any name.</param>
        /// <param name="parentId">The parent object id. Only objects in the same hierarchy as this object will be
        /// returned.</param>
        /// <param name="childrenOnly">Whether only objects that are in an explicit child relationship with the specified
        /// parent object id will be included.</param>
        /// <returns>An array of object details of all the objects matching the specified constraints.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">className is null.</exception>
        /// <exception cref="System.ArgumentNullException">objectNamePattern is null.</exception>
        public ObjectDetails[] ListObjects( string className, string objectNamePattern, ObjectId parentId, bool childrenOnly )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( className == null )
                throw new ArgumentNullException( "className" );
            if ( objectNamePattern == null )
                throw new ArgumentNullException( "objectNamePattern" );

            LogHelper.LogInfo( this, "ListObjects( [IN] className = '{0}', objectNamePattern = '{1}', parentId = {2}, childrenOnly = {3} )", className, objectNamePattern, parentId, childrenOnly );

            Client.Reset();
            Client.Writer.Write( className );
            Client.Writer.Write( objectNamePattern );
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( childrenOnly );
            Client.SendRequest( ServerMethodCode.ListObjects );

            ObjectDetails[] objects = new ObjectDetails[Client.Reader.ReadInt32()];
            for ( int i = 0; i < objects.Length; i++ )
                objects[i] = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "ListObjects( [OUT] objects.Length = {0} )", objects.Length );

            return objects;
        }

        /// <summary>
        /// Gets the details about the object that is the template for the instances in the same
        /// hierarchy as the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object in the same hierarchy as the template.</param>
        /// <returns>Details of the template for the object hierarchy containing the specified object,
        /// or null if no object with the specified id exists or the specified object does not
        /// belong to a template/instance object hierarchy.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public ObjectDetails GetTemplateObject( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetTemplateObject( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetTemplateObject );

            if ( !Client.Reader.ReadBoolean() )
            {
                LogHelper.LogInfo( this, "GetTemplateObject( [OUT] *** Object not found *** )" );
                return null;
            }
            ObjectDetails result = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "GetTemplateObject( [OUT] templateObject.Id = {0}, templateObject.FullName = '{1}' )", result.Id, result.FullName );

            return result;
        }

        /// <summary>
        /// Creates a new object of the specified class.
        /// </summary>
        /// <param name="className">The name of the class to create an instance of.</param>
        /// <param name="parentId">The id of the parent object, if any, to place the new object
        /// inside.</param>
        /// <param name="objectName">The name to give the new object.</param>
        /// <returns>Details of the newly created object.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more argument are null.</exception>
        public ObjectDetails CreateObject( string className, ObjectId parentId, string objectName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( className == null )
                throw new ArgumentNullException( "className" );
            if ( objectName == null )
                throw new ArgumentNullException( "objectName" );

            LogHelper.LogInfo( this, "CreateObject( [IN] className = '{0}', parentId = {1}, objectName = '{2}' )", className, parentId, objectName );

            Client.Reset();
            Client.Writer.Write( className );
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( objectName );
            Client.SendRequest( ServerMethodCode.CreateObject );

            ObjectDetails result = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "CreateObject( [OUT] newObject.Id = {0}, newObject.FullName = '{1}' )", result.Id, result.FullName );

            return result;
        }

        /// <summary>
        /// Creates a new instance of the specified template.
        /// </summary>
        /// <param name="templateId">The id of the template object to create a new instance of.</param>
        /// <param name="parentId">The id of the parent object, if any, to place the new instance inside (must be within the same
        /// hierarchy as the template).</param>
        /// <param name="instanceName">The name to give the new object.</param>
        /// <returns>Details of the newly created instance.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">instanceName is null.</exception>
        public ObjectDetails CreateInstance( ObjectId templateId, ObjectId parentId, string instanceName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( instanceName == null )
                throw new ArgumentNullException( "instanceName" );

            LogHelper.LogInfo( this, "CreateInstance( [IN] templateId = {0}, parentId = {1}, instanceName = '{2}' )", templateId, parentId, instanceName );

            Client.Reset();
            // The parent id is sent before the template id, in the opposite order to the
            // parameters.
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( (int)templateId );
            Client.Writer.Write( instanceName );
            Client.SendRequest( ServerMethodCode.CreateInstance );

            ObjectDetails result = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "CreateInstance( [OUT] newObject.Id = {0}, newObject.FullName = '{1}' )", result.Id, result.FullName );

            return result;
        }

        /// <summary>
        /// Deletes the specified object from the database.
        /// </summary>
        /// <param name="objectId">The id of the object to delete.</param>
        /// <param name="forceDeletion">Whether to force the deletion of objects prevented from
        /// being deleted by dependencies.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        public void DeleteObject( ObjectId objectId, bool forceDeletion, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "DeleteObject( [IN] objectId = {0}, forceDeletion = {1} )", objectId, forceDeletion );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            // This request encodes the flag with WriteBOOL, while others such as ListObjects use
            // Write(bool). Each request keeps the form its handler reads.
            Client.Writer.WriteBOOL( forceDeletion );
            Client.SendRequest( ServerMethodCode.DeleteObject );

            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "DeleteObject( [OUT] warnings.Length = {0} )", warnings.Length );
        }

        /// <summary>
        /// Renames the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to rename.</param>
        /// <param name="objectName">The object's new name.</param>
        /// <returns>The new details of the object.</returns>
        /// <remarks>
        /// An exception is raised if any of the following are attempted to be
        /// performed by this operation:
        /// <list type="bullet">
        /// <item><description>Renaming an object to the same name as any exising objects.</description></item>
        /// <item><description>Renaming the root object.</description></item>
        /// </list>
        /// </remarks>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">objectName is null.</exception>
        /// <exception cref="System.ArgumentException">objectName is <see cref="string.Empty"/>.</exception>
        public ObjectDetails RenameObject( ObjectId objectId, string objectName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objectName == null )
                throw new ArgumentNullException( "objectName" );
            if ( objectName.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "objectName" );

            LogHelper.LogInfo( this, "RenameObject( [IN] objectId = {0}, objectName = '{1}' )", objectId, objectName );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( objectName );
            Client.SendRequest( ServerMethodCode.RenameObject );

            ObjectDetails result = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "RenameObject( [OUT] )" );

            return result;
        }

        /// <summary>
        /// Moves an object under a different parent.
        /// </summary>
        /// <param name="objectId">The id of the object to move.</param>
        /// <param name="parentId">The id of the parent object, if any, to place the object within.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        /// <returns>The new details of the object.</returns>
        public ObjectDetails MoveObject( ObjectId objectId, ObjectId parentId, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "MoveObject( [IN] objectId = {0}, parentId = {1} )", objectId, parentId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( (int)parentId );
            // Move and copy share the MoveObject request. True means move with no name, and false
            // means copy followed by the new name.
            Client.Writer.WriteBOOL( true );
            Client.SendRequest( ServerMethodCode.MoveObject );

            ObjectDetails result = Client.Reader.ReadObjectDetails();
            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "MoveObject( [OUT] warnings.Length = {0} )", warnings.Length );

            return result;
        }

        /// <summary>
        /// Copies an object under a different parent.
        /// </summary>
        /// <param name="objectId">The id of the object to copy.</param>
        /// <param name="parentId">The id of the parent object, if any, to place the copied object
        /// in.</param>
        /// <param name="objectName">The new name for the copied object.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        /// <returns>The new details of the object.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">objectName is null.</exception>
        public ObjectDetails CopyObject( ObjectId objectId, ObjectId parentId, string objectName, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objectName == null )
                throw new ArgumentNullException( "objectName" );

            LogHelper.LogInfo( this, "CopyObject( [IN] objectId = {0}, parentId = {1}, objectName = '{2}' )", objectId, parentId, objectName );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( (int)parentId );
            // False selects copy, and only then is the new name appended.
            Client.Writer.WriteBOOL( false );
            Client.Writer.Write( objectName );
            Client.SendRequest( ServerMethodCode.MoveObject );

            ObjectDetails newObject = Client.Reader.ReadObjectDetails();
            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "CopyObject( [OUT] newObject.Id = {0}, newObject.FullName = '{1}', warnings.Length = {2} )", newObject.Id, newObject.FullName, warnings.Length );

            return newObject;
        }

        /// <summary>
        /// Gets details of the possible conversions of the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to retrieve the conversions of.</param>
        /// <returns>An array containing details of the available conversions.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public ConversionDetails[] GetAvailableConversions( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetAvailableConversions( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetAvailableConversions );

            ConversionDetails[] conversions = new ConversionDetails[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < conversions.Length; ctr++ )
                conversions[ctr] = Client.Reader.ReadConversionDetails();

            LogHelper.LogInfo( this, "GetAvailableConversions( [OUT] conversions.Length = {0} )", conversions.Length );

            return conversions;
        }

        /// <summary>
        /// Converts an object to another class.
        /// </summary>
        /// <param name="objectId">The id of the object to convert.</param>
        /// <param name="className">The name of the class to convert the object to.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        /// <returns>The new details of the object.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">className is null.</exception>
        public ObjectDetails ConvertObject( ObjectId objectId, string className, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( className == null )
                throw new ArgumentNullException( "className" );

            LogHelper.LogInfo( this, "ConvertObject( [IN] objectId = {0}, className = '{1}' )", objectId, className );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( className );
            Client.SendRequest( ServerMethodCode.ConvertObject );

            ObjectDetails result = Client.Reader.ReadObjectDetails();
            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "ConvertObject( [OUT] warnings.Length = {0} )", warnings.Length );

            return result;
        }

        /// <summary>
        /// Converts an instance to be another instance of the same or another template.
        /// </summary>
        /// <param name="instanceId">The id of the instance to convert.</param>
        /// <param name="templateId">The id of the the template object to convert the instance to.</param>
        /// <param name="forceConversion">Specify true to force any edits to properties override the configuration defaults.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public void ConvertInstance( ObjectId instanceId, ObjectId templateId, bool forceConversion,
                                     out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "ConvertInstance( [IN] instanceId = {0}, templateId = {1}, forceConversion = {2} )", instanceId, templateId, forceConversion );

            Client.Reset();
            Client.Writer.Write( (int)instanceId );
            Client.Writer.Write( (int)templateId );
            Client.Writer.WriteBOOL( forceConversion );
            Client.SendRequest( ServerMethodCode.ConvertInstance );

            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "ConvertInstance( [OUT] warnings.Length = {0} )", warnings.Length );
        }

        /// <summary>
        /// Serializes the specified object and its children to the specified stream using the database's
        /// configuration file format.
        /// </summary>
        /// <param name="objectId">The id of the object in the database to export configuration of.</param>
        /// <param name="stream">Stream to write the configuration to in the configuration file format.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the result of the serialization.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">stream is null.</exception>
        /// <exception cref="System.ArgumentException">stream is not writable.</exception>
        public void ExportConfiguration( ObjectId objectId, Stream stream, out Warning[] warnings )
        {
            // VersionNumber(0) is what this overload sends as the format version.
            ExportConfiguration( objectId, stream, new VersionNumber( 0 ), out warnings );
        }

        /// <summary>
        /// Serializes the specified object and its children to the specified stream using the specified version of
        /// configuration file format.
        /// </summary>
        /// <param name="objectId">The id of the object in the database to export configuration of.</param>
        /// <param name="stream">Stream to write the configuration to in the configuration file format.</param>
        /// <param name="version">The configuration file format version.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the result of the serialization.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">stream is null.</exception>
        /// <exception cref="System.ArgumentException">stream is not writable.</exception>
        public void ExportConfiguration( ObjectId objectId, Stream stream, VersionNumber version, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( stream == null )
                throw new ArgumentNullException( "stream" );
            if ( !stream.CanWrite )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotWritable, "stream" );

            LogHelper.LogInfo( this, "ExportConfiguration( [IN], objectId = {0}, version = {1} )", objectId, version );

            Client.Reset();
            // The format version goes before the object id.
            Client.Writer.Write( (int)version );
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.ExportConfig );
            Client.Reader.ReadStream( stream ); // It would be better to write directly to the outgoing stream, but the current
                                                // implementation of the transmission protocol doesn't support this.

            warnings = Client.Reader.ReadWarnings();

            // stream.Length is logged here, so the target stream must support Length.
            LogHelper.LogInfo( this, "ExportConfiguration( [OUT] stream.Length = {0}, warnings.Length = {1} )", stream.Length, warnings.Length );
        }

        /// <summary>
        /// Gets an array containing details of the versions of file format that the server is capable of
        /// exporting configuration in.
        /// </summary>
        /// <returns>List of version containing the version itself and a string description of the version.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        public IList<Tuple<VersionNumber, string>> GetExportVersions()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetExportVersions( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.GetExportVersions );

            var list = new Tuple<VersionNumber, string>[Client.Reader.ReadInt32()];
            for ( int i = 0; i < list.Length; i++ )
                list[i] = Tuple.Create( new VersionNumber( Client.Reader.ReadInt32() ), Client.Reader.ReadString() );

            LogHelper.LogInfo( this, "GetExportVersions( [OUT] versions.Length = {0} )", list.Length );

            return list;
        }

        /// <summary>
        /// Deserializes the contents of the specified stream to an object inside the database, creating a new object or
        /// updating the instance specified in the stream, if applicable.
        /// </summary>
        /// <param name="parentId">The id of the parent object, if any, to place the deserialized config inside.</param>
        /// <param name="stream">Stream containing object configuration in configuration file format to deserialize.</param>
        /// <param name="options">Options controlling how the deserialization takes place.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the result of the deserialization.</param>
        /// <returns>Details of the new object created by the import or the instance that was updated.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">stream is null.</exception>
        /// <exception cref="System.ArgumentException">stream is not readable.</exception>
        /// <exception cref="System.ArgumentException">stream is not seekable.</exception>
        /// <exception cref="System.ArgumentException">Stream length is zero.</exception>
        /// <exception cref="System.ArgumentException">Options are invalid.</exception>
        public ObjectDetails ImportConfiguration( ObjectId parentId, Stream stream, ImportOptions options, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( stream == null )
                throw new ArgumentNullException( "stream" );
            if ( !stream.CanRead )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotReadable, "stream" );
            if ( !stream.CanSeek )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotSeekable, "stream" );
            if ( stream.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_StreamIsEmpty, "stream" );
            // Options outside the AsNew..IntoInstance range are rejected, which assumes the valid
            // values are contiguous.
            if ( options < ImportOptions.AsNew || options > ImportOptions.IntoInstance )
                throw new ArgumentException( ExceptionMessages.Argument_InvalidOptions, "options" );

            // Start from the beginning
            stream.Position = 0;

            // The stream is rewound first, so the whole stream is always sent whatever its
            // position was.
            return InternalImportConfig( parentId, stream, (int)stream.Length, options, out warnings );
        }

        /// <summary>
        /// Deserializes the specified number of bytes from a stream to an object inside the database, either
        /// to create a new object, instance or update an existing object, dependant on configuration embeded in the file
        /// and the specified options.
        /// </summary>
        /// <param name="parentId">The id of the parent object, if any, to place the deserialized config inside.</param>
        /// <param name="stream">Stream containing config to deserialize.</param>
        /// <param name="length">Number of bytes to read from the stream.</param>
        /// <param name="options">Options controlling how the deserialization takes place.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the result of the deserialization.</param>
        /// <returns>Details of the new object created by the import or the instance that was updated.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">stream is null.</exception>
        /// <exception cref="System.ArgumentException">stream is not readable.</exception>
        /// <exception cref="System.ArgumentException">Length is zero.</exception>
        /// <exception cref="System.ArgumentException">Options are invalid.</exception>
        public ObjectDetails ImportConfiguration( ObjectId parentId, Stream stream, int length, ImportOptions options, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( stream == null )
                throw new ArgumentNullException( "stream" );
            if ( !stream.CanRead )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotReadable, "stream" );
            if ( length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_LengthIsZero, "length" );
            if ( options < ImportOptions.AsNew || options > ImportOptions.IntoInstance )
                throw new ArgumentException( ExceptionMessages.Argument_InvalidOptions, "options" );

            // Unlike the other overload, this one neither rewinds nor requires a seekable stream.
            // It sends length bytes from the current position.
            return InternalImportConfig( parentId, stream, length, options, out warnings );
        }

        /// <summary>
        /// Configure this client to be advised of updates to objects in the database. The ObjectUpdated event
        /// will be raised any time an object is updated.
        /// </summary>
        /// <param name="includeObjectsInTemplates">Whether to also include objects in template object hierarchies.</param>
        /// <param name="classNames">The names of the classes advice will be given about (only objects are classes
        /// listed or derived from classes listed will cause advice to be given).</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more argument are null.</exception>
        /// <exception cref="System.ArgumentException">classNames is empty.</exception>
        /// <exception cref="Client.Advanced.ServerException">One or more of the specified
        /// classes could not be found.</exception>
        /// <remarks>
        /// <seealso cref="ObjectUpdated">ObjectUpdated event</seealso>
        /// <seealso cref="UnadviseObjectUpdates"/>
        /// </remarks>
        public void AdviseObjectUpdates( bool includeObjectsInTemplates, params string[] classNames )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( classNames == null )
                throw new ArgumentNullException( "classNames" );
            if ( classNames.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "classNames" );
            if ( Array.IndexOf( classNames, null ) != -1 )
                throw new ArgumentNullException( "classNames", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            LogHelper.LogInfo( this, "AdviseObjectUpdates( [IN] includeObjectsInTemplates = {0}, classNames.Length = {1} )", includeObjectsInTemplates, classNames.Length );

            Client.Reset();
            Client.Writer.Write( classNames.Length );
            foreach ( string className in classNames )
                Client.Writer.Write( className );
            // The template flag follows the class list.
            Client.Writer.Write( includeObjectsInTemplates );
            Client.SendRequest( ServerMethodCode.AdviseObjectUpdates );

            LogHelper.LogInfo( this, "AdviseObjectUpdates( [OUT] )" );

            // The server's reply says whether advice should start on this link.
            if ( Client.Reader.ReadBoolean() )
                Advise();
        }

        /// <summary>
        /// Unadvise any previous call to AdviseObjectUpdates. Once called, the ObjectUpdated event will no
        /// longer be raised.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <remarks>
        /// <seealso cref="ObjectUpdated">ObjectUpdated event</seealso>
        /// <seealso cref="AdviseObjectUpdates"/>
        /// </remarks>
        public void UnadviseObjectUpdates()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "UnadviseObjectUpdates( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.UnadviseObjectUpdates );

            LogHelper.LogInfo( this, "UnadviseObjectUpdates( [OUT] )" );

            Unadvise();
        }

        /// <summary>
        /// Creates a new instance of the IBrowse interface allowing the specified object's objects collection to
        /// be iterated.
        /// </summary>
        /// <param name="objectId">The id of the object to create a browser for.</param>
        /// <param name="className">The name of the class filter to apply to the browse (only objects that are
        /// instances of, or derived from, the specified class appear in the browser).</param>
        /// <param name="filterName">An options name of a filter that can be applied to the browse.</param>
        /// <param name="filterParam">An optional filter parameter.</param>
        /// <returns>A newly created IBrowse instance.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more of className or filterName is null.</exception>
        public IBrowse GetObjectBrowse( ObjectId objectId, string className, string filterName, Object filterParam )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( className == null )
                throw new ArgumentNullException( "className" );
            if ( filterName == null )
                throw new ArgumentNullException( "filterName" );

            LogHelper.LogInfo( this, "GetObjectBrowse( [IN] objectId = {0}, className = '{1}', filterName = '{2}', filterParam = {4}{3}{4} )", objectId, className, filterName, filterParam ?? "<null>", filterParam is string ? "'" : string.Empty );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( className );
            Client.Writer.Write( filterName );

            // The parameter flag and value are sent only with a non-empty filter name, so
            // filterParam is ignored when filterName is empty.
            if ( !string.IsNullOrEmpty( filterName ) )
            {
                bool hasParam = filterParam != null;
                Client.Writer.Write( hasParam );
                if ( hasParam )
                    Client.Writer.WriteVariant( filterParam );
            }

            // The final 0 is part of the request layout.
            Client.Writer.Write( 0 );
            Client.SendRequest( ServerMethodCode.GetObjectBrowse );

            // This Int16 of the reply is read to keep the reader in step and is not used.
            Client.Reader.ReadInt16();

            object[] state = new object[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < state.Length; ctr++ )
                state[ctr] = Client.Reader.ReadVariant();

            // The browse gets its own link to the same node, seeded with the state variants
            // returned here.
            ScxComLinkBrowse result = new ScxComLinkBrowse( Node, ClientName + ".ObjectBrowse" );
            result.Connect( state );

            LogHelper.LogInfo( this, "GetObjectBrowse( [OUT] )" );

            return result;
        }

        /// <summary>
        /// Gets details of the database document stores defined in the database (which store content in the Areas of Interest
        /// rather than the object database).
        /// </summary>
        /// <returns>An array of document store details.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public ObjectDetails[] ListDocumentStores()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "ListDocumentStores( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.GetOperatorDocumentStores );

            var objects = new ObjectDetails[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < objects.Length; ctr++ )
                objects[ctr] = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "ListDocumentStores( [OUT] objects.Length = {0} )", objects.Length );

            return objects;
        }

        public Warning[] ValidateConfiguration( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "ValidateConfiguration( [IN] )" );

            Client.Reset();
            Client.Writer.Write( 1 ); // Version 1.
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.ValidateConfig );

            Warning[] warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "ValidateConfiguration( [OUT] warnings.Length = {0} )", warnings.Length );

            return warnings;
        }
        #endregion

        #region IDataSource Members

        /// <summary>
        /// An event handler notified when a property's value is updated.
        /// </summary>
        public event EventHandler<PropertyUpdateEventArgs> PropertyUpdated;

        /// <summary>
        /// Gets the value of an object's property.
        /// </summary>
        /// <param name="objectId">The id of the object the property belongs to.</param>
        /// <param name="propertyName">The name of the property to get.</param>
        /// <returns>
        /// The value of the specified property. The type of data returned is dictated by the
        /// nature of the property.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public object GetProperty( ObjectId objectId, string propertyName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( propertyName == null )
                throw new ArgumentNullException( "propertyName" );

            LogHelper.LogInfo( this, "GetProperty( [IN] objectId = {0}, propertyName = '{1}' )", objectId, propertyName );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( propertyName );
            Client.SendRequest( ServerMethodCode.GetProperty );

            object value = Client.Reader.ReadVariant();

            LogHelper.LogInfo( this, "GetProperty( [OUT] value = {1}{0}{1} )", value ?? "<null>", value is string ? "'" : string.Empty );

            return value;
        }

        /// <summary>
        /// Sets the value of an object's property.
        /// </summary>
        /// <param name="objectId">The id of the object the property belongs to.</param>
        /// <param name="propertyName">The name of the property to set</param>
        /// <param name="value">The value to set the property to.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="System.ArgumentException">value is of a type unsupported by the server.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.PropertyNotSettableException">The specified property
        /// could not be found or is not a settable property.</exception>
        public void SetProperty( ObjectId objectId, string propertyName, object value )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( propertyName == null )
                throw new ArgumentNullException( "propertyName" );

            LogHelper.LogInfo( this, "SetProperty( [IN] objectId = {0}, propertyName = '{1}', value = {3}{2}{3} )", objectId, propertyName, value ?? "<null>", value is string ? "'" : string.Empty );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( propertyName );

            try
            {
                // An unsupported value type is reported as ArgumentException. The request is never
                // sent, and the next call's Reset discards what was written.
                Client.Writer.WriteVariant( value );
            }
            catch ( NotSupportedException )
            {
                throw new ArgumentException( ExceptionMessages.Argument_UnsupportedType, "value" );
            }
            Client.SendRequest( ServerMethodCode.SetProperty );

            LogHelper.LogInfo( this, "SetProperty( [OUT] )" );
        }

        /// <summary>
        /// Sets the value of one or more of an object's properties.
        /// </summary>
        /// <param name="objectId">The id of the object the properties belong to.</param>
        /// <param name="propertyNames">The names of the properties to set</param>
        /// <param name="values">The values to set the properties to.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="System.ArgumentException">propertyNamess is empty.</exception>
        /// <exception cref="System.ArgumentException">propertyNames and values are different lengths.</exception>
        /// <exception cref="System.ArgumentException">One or more elements of values is of a type unsupported by the server.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.PropertyNotSettableException">One or more of the specified
        /// properties could not be found or is not a settable property.</exception>
        public void SetProperties( ObjectId objectId, string[] propertyNames, object[] values )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( propertyNames == null )
                throw new ArgumentNullException( "propertyNames" );
            if ( values == null )
                throw new ArgumentNullException( "values" );
            if ( propertyNames.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "propertyNames" );
            if ( propertyNames.Length != values.Length )
                throw new ArgumentException( ExceptionMessages.Argument_ArraysMustBeSameLength, "values" );
            if ( Array.IndexOf( propertyNames, null ) != -1 )
                throw new ArgumentNullException( "propertyNames", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            LogHelper.LogInfo( this, "SetProperties( [IN] objectId = {0}, propertyNames.Length = {1} )", objectId, propertyNames.Length );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( propertyNames.Length );
            try
            {
                for ( int ctr = 0; ctr < propertyNames.Length; ctr++ )
                {
                    Client.Writer.Write( propertyNames[ctr] );
                    // One unsupported value aborts the whole request, so no property is set.
                    Client.Writer.WriteVariant( values[ctr] );
                }
            }
            catch ( NotSupportedException )
            {
                throw new ArgumentException( ExceptionMessages.Argument_UnsupportedType, "values" );
            }
            Client.SendRequest( ServerMethodCode.SetProperties );

            LogHelper.LogInfo( this, "SetProperties( [OUT] )" );
        }

        /// <summary>
        /// Gets whether the specified object's property is writable.
        /// </summary>
        /// <param name="objectId">The id of the object the property belongs to.</param>
        /// <param name="propertyName">The name of the property to test for writability.</param>
        /// <returns>True if the property exists for the specified object and is writable (i.e. it
        /// can be set using SetProperty), false otherwise (e.g. it is read-only).</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.PropertyNotSettableException">The specified property
        /// could not be found.</exception>
        public bool IsPropertyWritable( ObjectId objectId, string propertyName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( propertyName == null )
                throw new ArgumentNullException( "propertyName" );

            LogHelper.LogInfo( this, "IsPropertyWritable( [IN] objectId = {0}, propertyName = '{1}' )", objectId, propertyName );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( propertyName );
            Client.SendRequest( ServerMethodCode.IsPropertyWritable );

            bool isWritable = Client.Reader.ReadBoolean();

            LogHelper.LogInfo( this, "IsPropertyWritable( [OUT] isWritable = {0} )", isWritable );

            return isWritable;
        }

        /// <summary>
        /// Calls an object's method.
        /// </summary>
        /// <param name="objectId">The id of the object the method belongs to.</param>
        /// <param name="methodName">The name of the method to call.</param>
        /// <param name="arguments">Zero or more parameters to send to the method.
        /// Possible types are:
        /// <list type="bullet">
        /// <item><description>Boolean</description></item>
        /// <item><description>Int32</description></item>
        /// <item><description>Double</description></item>
        /// <item><description>DateTime</description></item>
        /// <item><description>string</description></item>
        /// </list>
        /// </param>
        /// <returns>The value returned from the method, or null if it doesn't return a value.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="System.ArgumentException">One or more arguments are of a type
        /// unsupported by the server.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.MethodNotFoundException">The specified method
        /// could not be found.</exception>
        public object InvokeMethod( ObjectId objectId, string methodName, params object[] arguments )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( methodName == null )
                throw new ArgumentNullException( "methodName" );

            LogHelper.LogInfo( this, "InvokeMethod( [IN] objectId = {0}, methodName = '{1}', arguments.Length = {2} )", objectId, methodName, arguments != null ? arguments.Length : 0 );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( methodName );
            // A null argument array is sent exactly like an empty one.
            if ( arguments == null )
            {
                Client.Writer.Write( 0 );
            }
            else
            {
                Client.Writer.Write( arguments.Length );
                try
                {
                    foreach ( var arg in arguments )
                        Client.Writer.WriteVariant( arg );
                }
                catch ( NotSupportedException )
                {
                    throw new ArgumentException( ExceptionMessages.Argument_UnsupportedType, "arguments" );
                }
            }
            Client.SendRequest( ServerMethodCode.InvokeMethod );

            object result = Client.Reader.ReadVariant();

            LogHelper.LogInfo( this, "InvokeMethod( [OUT] result = {1}{0}{1} )", result ?? "<null>", result is string ? "'" : string.Empty );

            return result;
        }

        /// <summary>
        /// Sets the class of one of the aggregate objects under the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to set an aggregate under.</param>
        /// <param name="aggregateName">The name to give the aggregate object. If this aggregate does not already
        /// exist, a new object will be created with this name.</param>
        /// <param name="aggregateClass">The name of the class to give the aggregate object. If an existing aggregate
        /// object with this name already exists, it will be converted to this class.</param>
        /// <returns>The details about the affected object.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public AggregateDetails SetAggregate( ObjectId objectId, string aggregateName, string aggregateClass )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( aggregateName == null )
                throw new ArgumentNullException( "aggregateName" );
            if ( aggregateClass == null )
                throw new ArgumentNullException( "aggregateClass" );

            LogHelper.LogInfo( this, "SetAggregate( [IN] objectId = {0}, aggregateName = '{1}', aggregateClass = '{2}' )", objectId, aggregateName, aggregateClass );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( aggregateName );
            Client.Writer.Write( aggregateClass );
            Client.SendRequest( ServerMethodCode.SetAggregate );

            AggregateDetails aggregate = Client.Reader.ReadAggregateDetails();

            LogHelper.LogInfo( this, "SetAggregate( [OUT] )" );

            return aggregate;
        }

        /// <summary>
        /// Gets the access control list configured for the specified object, defining which users are
        /// permitted to use the object.
        /// </summary>
        /// <param name="objectId">The id of the object to get the access control list of.</param>
        /// <returns>The object's access control list.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public AccessControlList GetSecurity( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetSecurity( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetSecurity );

            AccessControlList acl = Client.Reader.ReadAccessControlList();

            LogHelper.LogInfo( this, "GetSecurity( [OUT] )" );

            return acl;
        }

        /// <summary>
        /// Sets the access control list configured for the specified object, defining which user are
        /// permitted to use the object.
        /// </summary>
        /// <param name="objectId">The id of the object to set the access control list of.</param>
        /// <param name="security">The new access control list.</param>
        /// <param name="removeSecurityFromDescendants">Whether to also undo security of the specified object
        /// on any objects in the same hierarchy that it currently inherits its security from.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">security is null.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public void SetSecurity( ObjectId objectId, AccessControlList security, bool removeSecurityFromDescendants, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( security == null )
                throw new ArgumentNullException( "security" );

            LogHelper.LogInfo( this, "SetSecurity( [IN] objectId = {0}, removeSecurityFromDescendants = {1} )", objectId, removeSecurityFromDescendants );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( security );
            Client.Writer.WriteBOOL( removeSecurityFromDescendants );
            Client.SendRequest( ServerMethodCode.SetSecurity );

            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "SetSecurity( [OUT] warnings.Length = {0} )", warnings.Length );
        }

        public PropertyOverrideCollection GetPropertyOverrides( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetPropertyOverrides( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetPropertyOverrides );

            PropertyOverrideCollection propertyOverrides = new PropertyOverrideCollection();

            int count = Client.Reader.ReadInt32();
            for ( int i = 0; i < count; i++ )
                propertyOverrides.Add( Client.Reader.ReadString() );

            LogHelper.LogInfo( this, "GetPropertyOverrides( [OUT] propertyOverrides.Count = {0} )", propertyOverrides.Count );

            return propertyOverrides;
        }

        public void SetPropertyOverrides( ObjectId objectId, PropertyOverrideCollection propertyOverrides )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( propertyOverrides == null )
                throw new ArgumentNullException( "propertyOverrides" );

            LogHelper.LogInfo( this, "SetPropertyOverrides( [IN] objectId = {0}, propertyOverrides.Count = {1} )", objectId, propertyOverrides.Count );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( propertyOverrides.Count );
            foreach ( string propertyOverride in propertyOverrides )
                Client.Writer.Write( propertyOverride );
            Client.SendRequest( ServerMethodCode.SetPropertyOverrides );

            LogHelper.LogInfo( this, "SetPropertyOverrides( [OUT] )" );
        }

        /// <summary>
        /// Gets details of the objects the specified object refers to.
        /// </summary>
        /// <param name="objectId">The id of the object to get the references from.</param>
        /// <returns>An array of object details of all the objects that the specified object refers to.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public ObjectDetails[] GetReferencesFrom( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetReferencesFrom( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetReferencesFrom );

            ObjectDetails[] result = new ObjectDetails[Client.Reader.ReadInt32()];
            for ( int i = 0; i < result.Length; i++ )
                result[i] = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "GetReferencesFrom( [OUT] references.Length = {0} )", result.Length );

            return result;
        }

        /// <summary>
        /// Gets details of the objects that refer to the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to get the references to.</param>
        /// <returns>An array of object details of all the objects that refer to the specified object.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public ObjectDetails[] GetReferencesTo( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetReferencesTo( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetReferencesTo );

            ObjectDetails[] result = new ObjectDetails[Client.Reader.ReadInt32()];
            for ( int i = 0; i < result.Length; i++ )
                result[i] = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "GetReferencesTo( [OUT] references.Length = {0} )", result.Length );

            return result;
        }

        /// <summary>
        /// Gets details of the past events applicable to the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to get past events for.</param>
        /// <param name="rangeStart">The date & time representing the earliest possible time for events to be included.</param>
        /// <param name="rangeEnd">The date & time representing the latest possible time for events to be included.</param>
        /// <returns>An array of event details.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentException">rangeEnd is before rangeStart.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public EventDetails[] GetEvents( ObjectId objectId, DateTimeOffset rangeStart, DateTimeOffset rangeEnd )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( rangeEnd < rangeStart )
                throw new ArgumentException( ExceptionMessages.Argument_RangeEndIsBeforeRangeStart, "rangeEnd" );

            LogHelper.LogInfo( this, "GetEvents( [IN] objectId = {0}, rangeStart = {1}, rangeEnd = {2} )", objectId, rangeStart, rangeEnd );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            // Both ends are sent as Windows file times. Times before 1601 UTC make ToFileTime
            // throw ArgumentOutOfRangeException. Equal ends are allowed.
            Client.Writer.Write( rangeStart.ToFileTime() );
            Client.Writer.Write( rangeEnd.ToFileTime() );
            Client.SendRequest( ServerMethodCode.GetEvents );

            EventDetails[] events = new EventDetails[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < events.Length; ctr++ )
                events[ctr] = Client.Reader.ReadEventDetails();

            LogHelper.LogInfo( this, "GetEvents( [OUT] events.Length = {0} )", events.Length );

            return events;
        }

        /// <summary>
        /// Gets details of the current alarms on the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to get alarms for.</param>
        /// <returns>An array of alarm details.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public AlarmDetails[] GetAlarms( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetAlarms( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetAlarms );

            AlarmDetails[] alarms = new AlarmDetails[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < alarms.Length; ctr++ )
                alarms[ctr] = Client.Reader.ReadAlarmDetails();

            LogHelper.LogInfo( this, "GetAlarms( [OUT] alarms.Length = {0} )", alarms.Length );

            return alarms;
        }

        /// <summary>
        /// Configure this client to be advised of property updates of the specified object. The
        /// PropertyUpdated event will be raised any time one of the specified object's properties
        /// is updated.
        /// </summary>
        /// <param name="objectId">The id of the object advice will be given about.</param>
        /// <param name="propertyNames">The names of the properties advice will be given about (only updates
        /// to properties in the specified list are sent).</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more of the arguments is null.</exception>
        /// <exception cref="System.ArgumentException">propertyNames is empty.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.PropertyNotSettableException">One or more of the specified
        /// property could not be found.</exception>
        /// <remarks>
        /// <seealso cref="PropertyUpdated">PropertyUpdated event</seealso>
        /// <seealso cref="UnadvisePropertyUpdates"/>
        /// </remarks>
        public void AdvisePropertyUpdates( ObjectId objectId, params string[] propertyNames )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( propertyNames == null )
                throw new ArgumentNullException( "propertyNames" );
            if ( propertyNames.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "propertyNames" );
            if ( Array.IndexOf( propertyNames, null ) != -1 )
                throw new ArgumentNullException( "propertyNames", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            LogHelper.LogInfo( this, "AdvisePropertyUpdates( [IN] objectId = {0}, propertyNames.Length = {1} )", objectId, propertyNames.Length );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( propertyNames.Length );
            foreach ( string propertyName in propertyNames )
                Client.Writer.Write( propertyName );
            Client.SendRequest( ServerMethodCode.AdvisePropertyUpdates );

            LogHelper.LogInfo( this, "AdvisePropertyUpdates( [OUT] )" );

            // Advice starts only if the reply asks for it.
            if ( Client.Reader.ReadBoolean() )
                Advise();
        }

        /// <summary>
        /// Unadvise any previous call to AdvisePropertyUpdates. Once called, the PropertyUpdated event will
        /// no longer be raised.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <remarks>
        /// <seealso cref="PropertyUpdated">PropertyUpdated event</seealso>
        /// <seealso cref="AdvisePropertyUpdates"/>
        /// </remarks>
        public void UnadvisePropertyUpdates( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "UnadvisePropertyUpdates( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.UnadvisePropertyUpdates );

            LogHelper.LogInfo( this, "UnadvisePropertyUpdates( [OUT] )" );

            // Advice stops only if the reply asks for it.
            if ( Client.Reader.ReadBoolean() )
                Unadvise();
        }

        /// <summary>
        /// Gets the binary content of the specified document object.
        /// </summary>
        /// <param name="objectId">The id of the document to get content of.</param>
        /// <param name="stream">Stream to write the content of the document to.</param>
        /// <param name="version">Will contain the document's version.</param>
        /// <param name="crc">Will contain the document's CRC.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">stream is null.</exception>
        /// <exception cref="System.ArgumentException">stream is not writable.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        public void GetDocumentContent( ObjectId objectId, Stream stream, out int version, out int crc )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( stream == null )
                throw new ArgumentNullException( "stream" );
            if ( !stream.CanWrite )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotWritable, "stream" );

            LogHelper.LogInfo( this, "GetDocumentContent( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetDocumentContent );
            Client.Reader.ReadStream( stream ); // It would be better to write directly to the outgoing stream, but the current
                                                // implementation of the transmission protocol doesn't support this.
            version = Client.Reader.ReadInt32();
            // The version and CRC follow the content in the reply.
            crc = Client.Reader.ReadInt32();

            LogHelper.LogInfo( this, "GetDocumentContent( [OUT] stream.Length = {0}, version = {1}, crc = 0x{2:x8} )", stream.Length, version, crc );
        }

        /// <summary>
        /// Sets the binary content of the specified document object.
        /// </summary>
        /// <param name="objectId">The id of the document to set content of.</param>
        /// <param name="stream">New content of the document.</param>
        /// <param name="version">The new version of the document-- other clients trying to change the
        /// document may receive conflicts based on this value.</param>
        /// <param name="force">Specify force = false, as allowed by certain documents, to return a conflict
        /// if the passed version isn't equal to the current version, allowing the caller to reconcile their
        /// change with the current content/version.</param>
        /// <param name="crc">Will contain the document's new CRC.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">stream is null.</exception>
        /// <exception cref="System.ArgumentException">stream is not readble.</exception>
        /// <exception cref="System.ArgumentException">stream is not seekable.</exception>
        /// <exception cref="System.ArgumentException">stream is also empty.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.DocumentConflictException">Updates cannot be
        /// committed to the document because there are conflicts.</exception>
        public void SetDocumentContent( ObjectId objectId, Stream stream, ref int version, bool force, out int crc )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( stream == null )
                throw new ArgumentNullException( "stream" );
            if ( !stream.CanRead )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotReadable, "stream" );
            if ( !stream.CanSeek )
                throw new ArgumentException( ExceptionMessages.Argument_StreamNotSeekable, "stream" );
            if ( stream.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_StreamIsEmpty, "stream" );

            LogHelper.LogInfo( this, "SetDocumentContent( [IN] objectId = {0}, stream.Length = {1}, version = {2}, force = {3} )", objectId, stream.Length, version, force );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            // The version sent is the caller's current value. On return the ref parameter holds
            // the version reported by the server.
            Client.Writer.Write( version );
            Client.Writer.Write( force );
            stream.Position = 0; // It would be better to read directly from the incoming stream, but the current
                                 // implementation of the transmission protocol doesn't support this.
            Client.Writer.Write( stream, (int)stream.Length );
            Client.SendRequest( ServerMethodCode.SetDocumentContent );

            version = Client.Reader.ReadInt32();
            crc = Client.Reader.ReadInt32();

            LogHelper.LogInfo( this, "SetDocumentContent( [OUT] version = {0}, crc = 0x{1:x8} )", version, crc );
        }

        /// <summary>
        /// Gets details about this client's current user profile.
        /// </summary>
        /// <returns>The user profile.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        public UserProfileDetails GetUserProfile()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetUserProfile( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.GetUserProfile );

            LogHelper.LogInfo( this, "GetUserProfile( [OUT] )" );

            return Client.Reader.ReadUserProfileDetails();
        }

        /// <summary>
        /// Gets the menu for the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to get the menu for.</param>
        /// <param name="options">Options controlling what the returned menu includes.</param>
        /// <returns>Details of the object's menu.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public ObjectMenuDetails GetObjectMenu( ObjectId objectId, GetObjectMenuOptions options )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetObjectMenu( [IN] objectId = {0}, options = {1} )", objectId, options );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( (int)options );
            Client.SendRequest( ServerMethodCode.GetObjectMenu );

            LogHelper.LogInfo( this, "GetObjectMenu( [OUT] )" );

            return Client.Reader.ReadObjectMenuDetails();
        }

        /// <summary>
        /// Gets a list of methods that are available/callable on the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to get methods for.</param>
        /// <returns>Array of object method details. The array will only include methods applicable to the object calling.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public MethodDetails[] GetObjectMethods( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetObjectMethods( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetObjectMethods );

            MethodDetails[] methods = new MethodDetails[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < methods.Length; ctr++ )
                methods[ctr] = Client.Reader.ReadMethodDetails();

            LogHelper.LogInfo( this, "GetObjectMethods( [OUT] Methods.Length = {0} )", methods.Length );

            return methods;
        }

        /// <summary>
        /// Gets the details of the specified object method.
        /// </summary>
        /// <param name="objectId">The id of the object to get methods for.</param>
        /// <param name="methodName">The name of the method to get details of.</param>
        /// <returns>Details of the specified method.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">methodName is null.</exception>
        /// <exception cref="Client.Advanced.MethodNotFoundException">The specified method
        /// could not be found.</exception>
        public MethodDetails GetObjectMethod( ObjectId objectId, string methodName )
        {
            // Validate arguments.
            if ( methodName == null )
                throw new ArgumentNullException( "methodName" );

            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetObjectMethod( [IN] objectId = {0}, methodName = '{1}' )", objectId, methodName );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( methodName );
            Client.SendRequest( ServerMethodCode.GetObjectMethod );

            MethodDetails details = Client.Reader.ReadMethodDetails();

            LogHelper.LogInfo( this, "GetObjectMethod( [OUT] )" );

            return details;
        }

        /// <summary>
        /// Gets the status details of the specified object.
        /// </summary>
        /// <param name="objectId">The id of the object to get status details for.</param>
        /// <returns>An array of status details.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public ObjectStatusDetails[] GetObjectStatus( ObjectId objectId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "GetObjectStatus( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.GetObjectStatus );

            int count = Client.Reader.ReadInt32();
            ObjectStatusDetails[] details = new ObjectStatusDetails[count];
            for ( int ctr = 0; ctr < count; ctr++ )
                details[ctr] = Client.Reader.ReadObjectStatusDetails();

            LogHelper.LogInfo( this, "GetObjectStatus( [OUT] ObjectStatusDetails.Length = {0} )", details.Length );

            return details;
        }
        #endregion

        #region IOfflineObjects Members

        public ObjectDetails[] OfflineObjectCreate(
            ObjectId[] existingObjects,
            ObjectId[] newObjectParents, string[] newObjectNames, string[] newObjectClasses )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( existingObjects == null && newObjectParents == null )
                throw new ArgumentNullException( "newObjectParents" );

            // Names and classes are used only when parents are given. Both are indexed in step
            // with newObjectParents, so each must be at least as long.
            if ( newObjectParents != null )
            {
                if ( newObjectNames == null )
                    throw new ArgumentNullException( "newObjectNames" );
                if ( newObjectClasses == null )
                    throw new ArgumentNullException( "newObjectClasses" );
            }

            LogHelper.LogInfo( this, "OfflineObjectCreate( [IN] existingObjects.Length = {0} )", existingObjects == null ? 0 : existingObjects.Length );

            Client.Reset();
            // A null array is sent as a count of zero.
            if ( existingObjects == null )
            {
                Client.Writer.Write( 0 );
            }
            else
            {
                Client.Writer.Write( existingObjects.Length );
                foreach ( var objectId in existingObjects )
                    Client.Writer.Write( (int)objectId );
            }

            if ( newObjectParents == null )
            {
                Client.Writer.Write( 0 );
            }
            else
            {
                Client.Writer.Write( newObjectParents.Length );
                for ( int ctr = 0; ctr < newObjectParents.Length; ctr++ )
                {
                    Client.Writer.Write( (int)newObjectParents[ctr] );
                    Client.Writer.Write( newObjectNames[ctr] );
                    Client.Writer.Write( newObjectClasses[ctr] );
                }
            }

            Client.SendRequest( ServerMethodCode.OfflineObjectCreate );

            ObjectDetails[] result = new ObjectDetails[Client.Reader.ReadInt32()];
            for ( int i = 0; i < result.Length; i++ )
                result[i] = Client.Reader.ReadObjectDetails();

            LogHelper.LogInfo( this, "OfflineObjectCreate( [OUT] objects.Length = {0} )", result.Length );

            return result;
        }

        public void OfflineObjectAssign( ObjectId[] objects, string userName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objects == null )
                throw new ArgumentNullException( "objects" );

            LogHelper.LogInfo( this, "OfflineObjectAssign( [IN] objects.Length = {0}, userName = {1} )", objects.Length, userName );

            Client.Reset();
            Client.Writer.Write( objects.Length );
            foreach ( var objectId in objects )
                Client.Writer.Write( (int)objectId );
            Client.Writer.Write( userName );
            Client.SendRequest( ServerMethodCode.OfflineObjectAssign );

            LogHelper.LogInfo( this, "OfflineObjectAssign( [OUT] )" );
        }

        public void OfflineObjectSetDeployState( ObjectId[] objects, bool deploy, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objects == null )
                throw new ArgumentNullException( "objects" );

            LogHelper.LogInfo( this, "OfflineObjectSetDeployState( [IN] objects.Length = {0}, Deploy = {1} )", objects.Length, deploy );

            Client.Reset();
            Client.Writer.Write( objects.Length );
            foreach ( var objectId in objects )
                Client.Writer.Write( (int)objectId );
            Client.Writer.Write( deploy );
            Client.SendRequest( ServerMethodCode.OfflineObjectSetDeployState );

            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "OfflineObjectSetDeployState( [OUT] warnings.Length = {0} )", warnings.Length );
        }

        public void OfflineObjectCommit( ObjectId[] objects )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objects == null )
                throw new ArgumentNullException( "objects" );

            LogHelper.LogInfo( this, "OfflineObjectCommit( [IN] objects.Length = {0} )", objects.Length );

            Client.Reset();
            Client.Writer.Write( objects.Length );
            foreach ( var objectId in objects )
                Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.OfflineObjectCommit );

            LogHelper.LogInfo( this, "OfflineObjectCommit( [OUT] )" );
        }

        public ObjectChangeDetails[] OfflineObjectQuery( ObjectId[] objects )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( objects == null )
                throw new ArgumentNullException( "objects" );

            LogHelper.LogInfo( this, "OfflineObjectQuery( [IN] objects.Length = {0} )", objects.Length );

            Client.Reset();
            Client.Writer.Write( objects.Length );
            foreach ( var objectId in objects )
                Client.Writer.Write( (int)objectId );
            Client.SendRequest( ServerMethodCode.OfflineObjectQuery );

            ObjectChangeDetails[] result = new ObjectChangeDetails[Client.Reader.ReadInt32()];
            for ( int i = 0; i < result.Length; i++ )
                result[i] = Client.Reader.ReadObjectChangeDetails();

            LogHelper.LogInfo( this, "OfflineObjectQuery( [OUT] objects.Length = {0} )", result.Length );

            return result;
        }
        #endregion

        #region ISecurity Members

        public bool IsLoggedOn
        {
            // This is true whenever UserName is non-empty. LogOff and InactivityLogOff reset it to
            // empty.
            get { return UserName.Length > 0; }
        }

        string ISecurity.UserName
        {
            get { return UserName; }
        }

        ObjectId ISecurity.UserObjectId
        {
            get { return UserId; }
        }

        /// <summary>
        /// Logs onto the database as the specified user.
        /// </summary>
        /// <param name="userName">The name of the user to log on as.</param>
        /// <param name="password">The password for the specified user.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.UnknownUserException">There is no user account
        /// with the specified username.</exception>
        /// <exception cref="Client.Advanced.InvalidPasswordException">The password supplied
        /// for this user account is wrong.</exception>
        /// <exception cref="Client.Advanced.SecureSessionRequiredException">The server requires
        /// use of secure sessions for tranmission of passwords.</exception>
        public void LogOn( string userName, string password )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( userName == null )
                throw new ArgumentNullException( "userName" );
            if ( password == null )
                throw new ArgumentNullException( "password" );

            byte[] serverNonce = null;
            byte[] clientNonce = null;

            // Get a server nonce so that our password is hashed.
            if ( UseNonce() )
            {
                serverNonce = GetServerNonce();

                // Generate our nonce.
                clientNonce = new byte[HmacHashNonceSize];

                // Get random bytes from hardware via the crypto API
                var rnd = new RNGCryptoServiceProvider();
                rnd.GetBytes( clientNonce );
            }

            LogHelper.LogInfo( this, "LogOn( [IN] userName = '{0}' )", userName );

            Client.Reset();

            // Send the nonce if appropriate.
            if ( clientNonce != null )
                Client.Writer.Write( clientNonce );

            Client.Writer.Write( userName );

            // If the client is in a secure session, the password should be
            // in plain text.
            if ( Client.IsSecureSession )
            {
                Client.Writer.Write( password );
            }
            else
            {
                // Otherwise, we expect the password to be encrypted and trafnsformed according
                // to the operating mode.
                if ( clientNonce != null )
                    Client.Writer.Write( HmacHashPassword( serverNonce, clientNonce, userName, EncryptPassword( password ) ) );
                else
                    Client.Writer.Write( EncryptPassword( password ) );
            }

            // On newer servers, inform the server that the client is clever.
            if ( ( PeerVersion.Minor >= 69 ) && ( PeerVersion.Build >= 3586 ) )
                Client.Writer.Write( false );

            try
            {
                Client.SendRequest( ServerMethodCode.LogOn );

                UserId = (ObjectId)Client.Reader.ReadInt32();
                UserName = userName;
            }
            catch ( SecureSessionRequiredException )
            {
                LogHelper.LogInfo( this, "LogOn( [OUT] Secure session required )" );

                // The server requires a secure session to log on. Start one,
                // (re)start the log on process and close the session when we're done.
                StartSecureSession();
                try
                {
                    LogOn( userName, password );
                }
                finally
                {
                    EndSecureSession();
                }
                return;
            }

            LogHelper.LogInfo( this, "LogOn( [OUT] )" );
        }

        /// <summary>
        /// Logs off the database, releasing the license.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        public void LogOff()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "LogOff( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.LogOff );

            // The identity is cleared only after the server confirms. If SendRequest throws, the
            // client still reports itself logged on.
            UserId = ObjectId.Null;
            UserName = string.Empty;

            LogHelper.LogInfo( this, "LogOff( [OUT] )" );
        }

        public void InactivityLogOff()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "InactivityLogOff( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.InactivityLogOff );

            UserId = ObjectId.Null;
            UserName = string.Empty;

            LogHelper.LogInfo( this, "InactivityLogOff( [OUT] )" );
        }

        /// <summary>
        /// Checks whether the currently logged on user's password is valid.
        /// </summary>
        /// <param name="password">The password to check.</param>
        /// <returns>True if the password matches the current user's password, false otherwise.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">password is null.</exception>
        /// <exception cref="Client.Advanced.SecureSessionRequiredException">The server requires
        /// use of secure sessions for tranmission of passwords.</exception>
        /// <remarks>
        /// <seealso cref="ChangePassword"/> for an overview of password validation.
        /// </remarks>
        public bool ValidatePassword( string password )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( password == null )
                throw new ArgumentNullException( "password" );

            byte[] serverNonce = null;
            byte[] clientNonce = null;

            // If we're not in a secure session, build some nonce bytes to salt the password hash.
            if ( UseNonce() )
            { // Get a server nonce so that our password is hashed.
                serverNonce = GetServerNonce();

                // Generate our nonce.
                clientNonce = new byte[HmacHashNonceSize];

                // Get random bytes from hardware via the crypto API
                var rnd = new RNGCryptoServiceProvider();
                rnd.GetBytes( clientNonce );
            }

            LogHelper.LogInfo( this, "ValidatePassword( [IN] )" );

            Client.Reset();

            // If the client is in a secure session, the password should be
            // in plain text.
            if ( Client.IsSecureSession )
            {
                Client.Writer.Write( password );
            }
            else
            {
                // Otherwise, we expect the password to be encrypted and trafnsformed according
                // to the operating mode.
                if ( clientNonce != null )
                {
                    Client.Writer.Write( clientNonce );
                    Client.Writer.Write( HmacHashPassword( serverNonce, clientNonce, UserName, EncryptPassword( password ) ) );
                }
                else
                {
                    Client.Writer.Write( EncryptPassword( password ) );
                }
            }

            bool isValid;
            try
            {
                Client.SendRequest( ServerMethodCode.ValidatePassword );
            }
            catch ( SecureSessionRequiredException )
            {
                LogHelper.LogInfo( this, "ValidatePassword( [OUT] Secure session required )" );

                // The server requires a secure session of this operation,
                // (re)start the operation and close the session when we're done.
                StartSecureSession();
                try
                {
                    // Return the value of the operation.
                    isValid = ValidatePassword( password );
                }
                finally
                {
                    EndSecureSession();
                }

                return isValid;
            }

            isValid = Client.Reader.ReadBoolean();

            LogHelper.LogInfo( this, "ValidatePassword( [OUT] isValid = {0} )", isValid );

            return isValid;
        }

        /// <summary>
        /// Checks whether a given user's password is valid.
        /// </summary>
        /// <param name="username">Name of user to check the password for.</param>
        /// <param name="password">The password to check.</param>
        /// <returns>True if the password matches the specified user's password, false otherwise.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="Client.Advanced.SecureSessionRequiredException">The server requires
        /// use of secure sessions for tranmission of passwords.</exception>
        /// <remarks>
        /// <seealso cref="ChangePassword"/> for an overview of password validation.
        /// </remarks>
        public bool ValidateUser( string username, string password )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( username == null )
                throw new ArgumentNullException( "username" );
            if ( password == null )
                throw new ArgumentNullException( "password" );

            byte[] serverNonce = null;
            byte[] clientNonce = null;

            // If we're not in a secure session, build some nonce bytes to salt the password hash.
            if ( UseNonce() )
            { // Get a server nonce so that our password is hashed.
                serverNonce = GetServerNonce();

                // Generate our nonce.
                clientNonce = new byte[HmacHashNonceSize];

                // Get random bytes from hardware via the crypto API
                var rnd = new RNGCryptoServiceProvider();
                rnd.GetBytes( clientNonce );
            }

            LogHelper.LogInfo( this, "ValidateUser( [IN] username = '{0}' )", username );

            Client.Reset();
            // The user name precedes the nonce here, unlike LogOn, where the nonce comes first.
            Client.Writer.Write( username );

            // If the client is in a secure session, the password should be
            // in plain text.
            if ( Client.IsSecureSession )
            {
                Client.Writer.Write( password );
            }
            else
            {
                // Otherwise, we expect the password to be encrypted and trafnsformed according
                // to the operating mode.
                if ( clientNonce != null )
                {
                    Client.Writer.Write( clientNonce );
                    // The HMAC binds the username argument, not the logged-on user.
                    Client.Writer.Write( HmacHashPassword( serverNonce, clientNonce, username, EncryptPassword( password ) ) );
                }
                else
                {
                    Client.Writer.Write( EncryptPassword( password ) );
                }
            }

            bool isValid;
            try
            {
                Client.SendRequest( ServerMethodCode.ValidateUser );
            }
            catch ( SecureSessionRequiredException )
            {
                LogHelper.LogInfo( this, "ValidateUser( [OUT] Secure session required )" );

                // The server requires a secure session of this operation,
                // (re)start the operation and close the session when we're done.
                StartSecureSession();
                try
                {
                    // Return the value of the operation.
                    isValid = ValidateUser( username, password );
                }
                finally
                {
                    EndSecureSession();
                }

                return isValid;
            }

            isValid = Client.Reader.ReadBoolean();

            LogHelper.LogInfo( this, "ValidateUser( [OUT] isValid = {0} )", isValid );

            return isValid;
        }

        /// <summary>
        /// Changes the password of a user account.
        /// </summary>
        /// <param name="objectId">The id of the user account whose password is being changed.</param>
        /// <param name="oldPassword">The current password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <param name="options">Options controlling how the password change occurs.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="System.ArgumentException">options is an invalid value.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.PasswordViolationException">The new password
        /// does not meet the server's password constraints.</exception>
        /// <exception cref="Client.Advanced.InvalidPasswordException">The password supplied
        /// for this user account is wrong.</exception>
        public void ChangePassword( ObjectId objectId, string oldPassword, string newPassword, ChangePasswordOptions options )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( oldPassword == null )
                throw new ArgumentNullException( "oldPassword" );
            if ( newPassword == null )
                throw new ArgumentNullException( "newPassword" );
            // The range check assumes the valid options lie between LicensedUsersOnly and AnyUser.
            if ( ( options < ChangePasswordOptions.LicensedUsersOnly ) || ( options > ChangePasswordOptions.AnyUser ) )
                throw new ArgumentException( ExceptionMessages.Argument_InvalidOptions, "options" );

            // Protect passwords in transit, either using this session or starting a new one.
            bool startedSession = UseSecureSession() && !Client.IsSecureSession;
            // A session is opened only when the peer supports one and none is active. The finally
            // below ends only a session this call opened, so a caller's own session stays open.
            if ( startedSession )
                StartSecureSession();

            LogHelper.LogInfo( this, "ChangePassword( [IN] objectId = {0}, options = {1} )", objectId, options );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            // Both passwords go in transformed form even inside a secure session, unlike LogOn,
            // which sends plain text there.
            Client.Writer.Write( EncryptPassword( oldPassword ) );
            Client.Writer.Write( EncryptPassword( newPassword ) );
            // Length and strength are computed here from the plain text, because the server
            // receives only the digest.
            Client.Writer.Write( newPassword.Length );
            Client.Writer.Write( (byte)GetPasswordStrength( newPassword ) );
            Client.Writer.Write( (int)options );
            try
            {
                Client.SendRequest( ServerMethodCode.ChangePassword );
                LogHelper.LogInfo( this, "ChangePassword( [OUT] )" );
            }
            finally
            {
                // This runs even when the server rejects the change, so a session opened by this
                // call never outlives it.
                if ( startedSession )
                    EndSecureSession();
            }
        }

        /// <summary>
        /// Changes the voicemail PIN of a user account.
        /// </summary>
        /// <param name="objectId">The id of the user account whose PIN is being changed.</param>
        /// <param name="oldPin">The current PIN.</param>
        /// <param name="newPin">The new PIN.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">One or more arguments are null.</exception>
        /// <exception cref="System.ArgumentException">newPin contains one or more non-numeric characters.</exception>
        /// <exception cref="Client.Advanced.ObjectNotFoundException">No object with the
        /// specified id exists.</exception>
        /// <exception cref="Client.Advanced.PasswordViolationException">The new PIN does not meet
        /// the server's voicemail PIN constraints.</exception>
        /// <exception cref="Client.Advanced.InvalidPasswordException">The password supplied
        /// for this user account is wrong.</exception>
        public void ChangeVoicemailPin( ObjectId objectId, string oldPin, string newPin )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( oldPin == null )
                throw new ArgumentNullException( "oldPin" );
            if ( newPin == null )
                throw new ArgumentNullException( "newPin" );
            // All returns true for an empty string, so an empty new PIN passes this check.
            // char.IsDigit also accepts Unicode decimal digits other than 0–9.
            if ( !newPin.All( char.IsDigit ) )
                throw new ArgumentException( ExceptionMessages.Argument_VoicemailPinCharacters, "newPin" );

            // Protect PINs in transit, either using this session or starting a new one.            
            bool startedSession = UseSecureSession() && !Client.IsSecureSession;
            // As in ChangePassword, only a session opened here is closed in the finally below.
            if ( startedSession )
                StartSecureSession();

            LogHelper.LogInfo( this, "ChangeVoicemailPin( [IN] objectId = {0} )", objectId );

            Client.Reset();
            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( EncryptPassword( oldPin ) );
            Client.Writer.Write( EncryptPassword( newPin ) );
            Client.Writer.Write( newPin.Length );
            try
            {
                Client.SendRequest( ServerMethodCode.ChangeVoicemailPin );
                LogHelper.LogInfo( this, "ChangeVoicemailPin( [OUT] )" );
            }
            finally
            {
                if ( startedSession )
                    EndSecureSession();
            }
        }

        /// <summary>
        /// Gets a nonce generated by the server to salt a password hash.
        /// </summary>
        /// <returns>32 bytes of randomly generated numbers suitable for salting a digest (e.g. SHA-1).</returns>
        public byte[] GetServerNonce()
        {
            LogHelper.LogInfo( this, "GetServerNonce( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.GetServerNonce );

            // Exactly 32 bytes are read. The nonce has no length prefix.
            byte[] serverNonce = Client.Reader.ReadBytes( HmacHashNonceSize );

            LogHelper.LogInfo( this, "GetServerNonce( [OUT] )" );

            return serverNonce;
        }
        #endregion

        #region IAreaHierarchy Members

        /// <summary>
        /// Gets details about the area with the specified id.
        /// </summary>
        /// <param name="areaId">The id of the area to retrieve details about.</param>
        /// <returns>Details of the specified area, or null if no area with the specified
        /// id exists.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public AreaDetails LookupArea( AreaOfInterestId areaId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "LookupArea( [IN] areaId = {0} )", areaId );

            Client.Reset();
            Client.Writer.Write( (int)areaId );
            Client.SendRequest( ServerMethodCode.LookupArea );

            if ( !Client.Reader.ReadBoolean() )
            {
                LogHelper.LogInfo( this, "LookupArea( [OUT] *** Area not found *** )" );
                return null;
            }
            AreaDetails result = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "LookupArea( [OUT] area.FullName = '{0}' )", result.FullName );

            return result;
        }

        /// <summary>
        /// Gets the details about the area with the specified name.
        /// </summary>
        /// <param name="areaName">The full name of the area to retrieve details about
        /// (e.g. Group1.Area2.Subarea3).</param>
        /// <returns>Details of the specified area, or null if no area with the specified
        /// name exists.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">areaName is null.</exception>
        public AreaDetails FindArea( string areaName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( areaName == null )
                throw new ArgumentNullException( "areaName" );

            LogHelper.LogInfo( this, "FindArea( [IN] areaName = '{0}' )", areaName );

            Client.Reset();
            Client.Writer.Write( areaName );
            Client.SendRequest( ServerMethodCode.FindArea );

            if ( !Client.Reader.ReadBoolean() )
            {
                LogHelper.LogInfo( this, "FindArea( [OUT] *** Area not found *** )" );
                return null;
            }
            AreaDetails result = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "FindArea( [OUT] area.Id = {0} )", result.Id );

            return result;
        }

        /// <summary>
        /// Gets the details of areas matching the specified constraints.
        /// </summary>
        /// <param name="areaNamePattern">The pattern areas names must contain to be included. Specify
        /// an empty string to include areas that have any name.</param>
        /// <param name="parentId">The parent area of interest id. Only areas in the same hierarchy as this object will be
        /// returned.</param>
        /// <param name="childrenOnly">Whether only objects that are in an explicit child relationship with the specified
        /// parent area of interest id will be included.</param>
        /// <returns>An array of area details of all the areas matching the specified constraints.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">areaNamePattern is null.</exception>
        public AreaDetails[] ListAreas( string areaNamePattern, AreaOfInterestId parentId, bool childrenOnly )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( areaNamePattern == null )
                throw new ArgumentNullException( "areaNamePattern" );

            LogHelper.LogInfo( this, "ListAreas( [IN] areaNamePattern = '{0}', parentId = {1}, childrenOnly = {2} )", areaNamePattern, parentId, childrenOnly );

            Client.Reset();
            Client.Writer.Write( areaNamePattern );
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( childrenOnly );
            Client.SendRequest( ServerMethodCode.ListAreas );

            AreaDetails[] result = new AreaDetails[Client.Reader.ReadInt32()];
            for ( int i = 0; i < result.Length; i++ )
                result[i] = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "ListAreas( [OUT] areas.Length = {0} )", result.Length );

            return result;
        }

        /// <summary>
        /// Creates a new area under the specified parent.
        /// </summary>
        /// <param name="parentId">The id of the parent area to create the area under, or
        /// AreaOfInterestId.Null to create a top level area.</param>
        /// <param name="areaName">The name to give the new area.</param>
        /// <returns>Details of the newly created area.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">areaName is null.</exception>
        public AreaDetails CreateArea( AreaOfInterestId parentId, string areaName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( areaName == null )
                throw new ArgumentNullException( "areaName" );

            LogHelper.LogInfo( this, "CreateArea( [IN] parentId = {0}, areaName = '{1}' )", parentId, areaName );

            Client.Reset();
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( areaName );
            Client.SendRequest( ServerMethodCode.CreateArea );

            AreaDetails result = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "CreateArea( [OUT] newArea.Id = {0}, newArea.FullName = '{1}' )", result.Id, result.FullName );

            return result;
        }

        /// <summary>
        /// Deletes the specified area from the database.
        /// </summary>
        /// <param name="areaId">The id of the area to delete.</param>
        /// <param name="forceDeletion">Whether to force the deletion of objects prevented from
        /// being deleted by dependencies.</param>
        /// <param name="warnings">An array containing details of any warnings generated as the
        /// result of the operation.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        public void DeleteArea( AreaOfInterestId areaId, bool forceDeletion, out Warning[] warnings )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "DeleteArea( [IN] areaId = {0}, forceDeletion = {1} )", areaId, forceDeletion );

            Client.Reset();
            Client.Writer.Write( (int)areaId );
            Client.Writer.WriteBOOL( forceDeletion );
            Client.SendRequest( ServerMethodCode.DeleteArea );

            warnings = Client.Reader.ReadWarnings();

            LogHelper.LogInfo( this, "DeleteArea( [OUT] warnings.Length = {0} )", warnings.Length );
        }

        /// <summary>
        /// Renames the specified area.
        /// </summary>
        /// <param name="areaId">The id of the area to rename.</param>
        /// <param name="areaName">The area's new name.</param>
        /// <returns>The new details of the area.</returns>
        /// <remarks>
        /// An exception is raised if any of the following are attempted to be
        /// performed by this operation:
        /// <list type="bullet">
        /// <item><description>Renaming an area to the same name as any exising objects.</description></item>
        /// <item><description>Renaming the root area.</description></item>
        /// </list>
        /// </remarks>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">areaName is null.</exception>
        /// <exception cref="System.ArgumentException">areaName is <see cref="string.Empty"/>.</exception>
        public AreaDetails RenameArea( AreaOfInterestId areaId, string areaName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( areaName == null )
                throw new ArgumentNullException( "areaName" );
            if ( areaName.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "areaName" );

            LogHelper.LogInfo( this, "RenameArea( [IN] areaId = {0}, areaName = '{1}' )", areaId, areaName );

            Client.Reset();
            Client.Writer.Write( (int)areaId );
            Client.Writer.Write( areaName );
            Client.SendRequest( ServerMethodCode.RenameArea );

            AreaDetails result = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "RenameArea( [OUT] )" );

            return result;
        }

        /// <summary>
        /// Moves an area under a different parent.
        /// </summary>
        /// <param name="areaId">The id of the area to move.</param>
        /// <param name="parentId">The id of the parent area to place the area within, or
        /// AreaOfInterestId.Null to place it at the top level.</param>
        /// <returns>The new details of the area.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        public AreaDetails MoveArea( AreaOfInterestId areaId, AreaOfInterestId parentId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "MoveArea( [IN] areaId = {0}, parentId = {1} )", areaId, parentId );

            Client.Reset();
            Client.Writer.Write( (int)areaId );
            Client.Writer.Write( (int)parentId );
            Client.SendRequest( ServerMethodCode.MoveArea );

            AreaDetails result = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "MoveArea( [OUT] )" );

            return result;
        }

        /// <summary>
        /// Copies an area under a different parent.
        /// </summary>
        /// <param name="areaId">The id of the area to copy.</param>
        /// <param name="parentId">The id of the parent area to place the copied area
        /// in, or AreaOfInterestId.Null to place it at the top level.</param>
        /// <param name="areaName">The new name for the copied area.</param>
        /// <returns>The new details of the area.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">areaName is null.</exception>
        public AreaDetails CopyArea( AreaOfInterestId areaId, AreaOfInterestId parentId, string areaName )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( areaName == null )
                throw new ArgumentNullException( "areaName" );

            LogHelper.LogInfo( this, "CopyArea( [IN] areaId = {0}, parentId = {1}, areaName = '{2}' )", areaId, parentId, areaName );

            Client.Reset();
            Client.Writer.Write( (int)areaId );
            Client.Writer.Write( (int)parentId );
            Client.Writer.Write( areaName );
            Client.SendRequest( ServerMethodCode.CopyArea );

            AreaDetails result = Client.Reader.ReadAreaDetails();

            LogHelper.LogInfo( this, "CopyArea( [OUT] newArea.Id = {0}, newArea.FullName = '{1}' )", result.Id, result.FullName );

            return result;
        }
        #endregion

        #region ITags

        /// <summary>
        /// An event handler notified when a tag's value is updated.
        /// </summary>
        public event EventHandler<TagsUpdatedEventArgs> TagsUpdated;

        /// <summary>
        /// Adds tags to observe and (optionally) control.
        /// </summary>
        /// <param name="tags">One or more tags to add.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">tags is null.</exception>
        /// <exception cref="System.ArgumentException">tags is empty.</exception>
        /// <exception cref="System.ArgumentNullException">One or more tags in the array is null.</exception>
        public void AddTags( params TagDetails[] tags )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( tags == null )
                throw new ArgumentNullException( "tags" );
            if ( tags.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "tags" );
            if ( Array.IndexOf( tags, null ) != -1 )
                throw new ArgumentNullException( "tags", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            LogHelper.LogInfo( this, "AddTags( [IN] tags.Length = {0} )", tags.Length );

            Client.Reset();
            Client.Writer.Write( tags.Length );
            foreach ( var tag in tags )
            {
                Client.Writer.Write( tag.Id );
                Client.Writer.Write( tag.Path );
                // The update rate goes as whole milliseconds, so any fraction is dropped, for
                // example 1.5 ms becomes 1.
                Client.Writer.Write( (uint)tag.UpdateRate.TotalMilliseconds );
            }
            Client.SendRequest( ServerMethodCode.AddTags );

            // Replies arrive one per tag in request order and are written back into the caller's
            // TagDetails objects.
            foreach ( var tag in tags )
            {
                tag.IsValid = Client.Reader.ReadBoolean();
                tag.DataType = VariantHelpers.VarTypeToClrType( (VarType)(int)Client.Reader.ReadInt16() );
                // The server's update rate replaces the requested one.
                tag.UpdateRate = TimeSpan.FromMilliseconds( Client.Reader.ReadUInt32() );
                tag.InitialStatus = Client.Reader.ReadString();
                tag.InitialValue = Client.Reader.ReadVariant();
            }

            // A final flag says whether advice should start.
            if ( Client.Reader.ReadBoolean() )
                Advise();

            LogHelper.LogInfo( this, "AddTags( [OUT] )" );
        }

        /// <summary>
        /// Removes tags from being observed and/or controlled.
        /// </summary>
        /// <param name="tagIds">Ids of the tag to remove.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">tagIds is null.</exception>
        /// <exception cref="System.ArgumentException">tagIds is empty.</exception>
        public void RemoveTags( params int[] tagIds )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( tagIds == null )
                throw new ArgumentNullException( "tagIds" );
            if ( tagIds.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "tagIds" );

            LogHelper.LogInfo( this, "RemoveTags( [IN] tagIds.Length = {0} )", tagIds.Length );

            Client.Reset();
            Client.Writer.Write( tagIds.Length );
            foreach ( var tagId in tagIds )
                Client.Writer.Write( tagId );
            Client.SendRequest( ServerMethodCode.RemoveTags );

            // A final flag says whether advice should stop.
            if ( Client.Reader.ReadBoolean() )
                Unadvise();

            LogHelper.LogInfo( this, "RemoveTags( [OUT] )" );
        }

        /// <summary>
        /// Validates tag paths and gets tag details without actually adding the tags to the set to
        /// observe and/or control.
        /// </summary>
        /// <param name="tags">One or more tags to validate.</param>
        /// <returns>An array containing details of the specified tags, in the same
        /// order as they appeared in tags.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentNullException">tags is null.</exception>
        /// <exception cref="System.ArgumentException">tags is empty.</exception>
        /// <exception cref="System.ArgumentNullException">One or more tags in the array is null.</exception>
        public TagDetails[] ValidateTags( params string[] tags )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // Validate arguments.
            if ( tags == null )
                throw new ArgumentNullException( "tags" );
            if ( tags.Length == 0 )
                throw new ArgumentException( ExceptionMessages.Argument_ValueCannotBeEmpty, "tags" );
            if ( Array.IndexOf( tags, null ) != -1 )
                throw new ArgumentNullException( "tags", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull );

            LogHelper.LogInfo( this, "ValidateTags( [IN] tags.Length = {0} )", tags.Length );

            Client.Reset();
            Client.Writer.Write( tags.Length );
            foreach ( string tag in tags )
                Client.Writer.Write( tag );
            Client.SendRequest( ServerMethodCode.ValidateTags );

            var result = new TagDetails[tags.Length];
            for ( int ctr = 0; ctr < tags.Length; ctr++ )
            {
                // Object initializers run in textual order, so these reads follow the reply order
                // and must not be reordered. Entries carry no Id.
                result[ctr] = new TagDetails()
                                  {
                                      Path = tags[ctr],
                                      IsValid = Client.Reader.ReadBoolean(),
                                      DataType = VariantHelpers.VarTypeToClrType((VarType)Client.Reader.ReadInt16()),
                                      UpdateRate = TimeSpan.FromMilliseconds(Client.Reader.ReadUInt32()),
                                  };
            }

            LogHelper.LogInfo( this, "ValidateTags( [OUT] )" );

            return result;
        }

        /// <summary>
        /// Lists details of the tags this client is currently observing and/or controlling.
        /// </summary>
        /// <returns>An array of details of the tags this the client is currently observing and/or
        /// controlling.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        public TagDetails[] ListTags()
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "ListTags( [IN] )" );

            Client.Reset();
            Client.SendRequest( ServerMethodCode.ListTags );

            var result = new TagDetails[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < result.Length; ctr++ )
            {
                // Reads follow textual order: id, path, type, update rate. IsValid is not part of
                // this reply.
                result[ctr] = new TagDetails()
                                  {
                                      Id = Client.Reader.ReadInt32(),
                                      Path = Client.Reader.ReadString(),
                                      DataType = VariantHelpers.VarTypeToClrType((VarType)Client.Reader.ReadInt16()),
                                      UpdateRate = TimeSpan.FromMilliseconds(Client.Reader.ReadUInt32()),
                                  };
            }

            LogHelper.LogInfo( this, "ListTags( [OUT] tags.Length = {0} )", result.Length );

            return result;
        }

        /// <summary>
        /// Reads the value of previously added tag.
        /// </summary>
        /// <param name="tagId">The id of tag to read the value of.</param>
        /// <returns>
        /// The value of the specified tag. The type of data returned is dictated by the
        /// nature of the tag.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <remarks>Unlike most similar methods, the value returned is never null -- if an error condition occurs
        /// instead of exceptions being raised, the value contains details of the error.</remarks>
        public object ReadTagValue( int tagId )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "ReadTagValue( [IN] tagId = {0} )", tagId );

            Client.Reset();
            Client.Writer.Write( tagId );
            Client.SendRequest( ServerMethodCode.ReadTagValue );

            object value = Client.Reader.ReadVariant();

            LogHelper.LogInfo( this, "ReadTagValue( [OUT] value = {1}{0}{1} )", value ?? "<null>", value is string ? "'" : string.Empty );

            return value;
        }

        /// <summary>
        /// Writes the value of previously added tag.
        /// </summary>
        /// <param name="tagId">The id of tag to write the value of.</param>
        /// <param name="value">The value to write to the specified tag.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentException">value is of a type unsupported by the server.</exception>
        public void WriteTagValue( int tagId, object value )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            LogHelper.LogInfo( this, "WriteTagValue( [IN] tagId = {0}, value = {2}{1}{2} )", tagId, value ?? "<null>", value is string ? "'" : string.Empty );

            Client.Reset();
            Client.Writer.Write( tagId );

            try
            {
                Client.Writer.WriteVariant( value );
            }
            catch ( NotSupportedException )
            {
                throw new ArgumentException( ExceptionMessages.Argument_UnsupportedType, "value" );
            }
            Client.SendRequest( ServerMethodCode.WriteTagValue );

            LogHelper.LogInfo( this, "WriteTagValue( [OUT] )" );
        }

        /// <summary>
        /// Creates a new instance of the IBrowse interface allowing the specified object's
        /// containing tag points to be iterated.
        /// </summary>
        /// <param name="objectId">The id of the object to create a browser for (i.e.
        /// iterating over tags that are children of the specified object).</param>
        /// <param name="typeFilter">The type of values only to include tags of in the browse,
        /// or null to include tags of any type (currently only the null value is supported).</param>
        /// <param name="rightsFilter">Tag rights the client must have for the tag to
        /// appear in the browse.</param>
        /// <returns>A newly created IBrowse instance.</returns>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use this
        /// instance after it has been disposed.</exception>
        /// <exception cref="System.NotSupportedException">The server doesn't support filtering
        /// of tag browses by type.</exception>
        public IBrowse GetTagBrowse( ObjectId objectId, Type typeFilter, TagAccessRights rightsFilter )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            // A type filter is rejected before anything is sent.
            if ( typeFilter != null )
                throw new NotSupportedException("Tag browsing does not support filtering by type");

            LogHelper.LogInfo( this, "GetTagBrowse( [IN] objectId = {0}, typeFilter = '{1}', rightsFilter = {2} )", objectId, typeFilter != null ? typeFilter.Name : "<null>", rightsFilter );

            Client.Reset();

            // The default VarType is sent as the type filter, which is the only value allowed
            // here.
            var varType = default( VarType );

            Client.Writer.Write( (int)objectId );
            Client.Writer.Write( (ushort)varType );
            Client.Writer.Write( (short)rightsFilter );
            Client.SendRequest( ServerMethodCode.GetTagBrowse );

            Client.Reader.ReadInt16();

            object[] state = new object[Client.Reader.ReadInt32()];
            for ( int ctr = 0; ctr < state.Length; ctr++ )
                state[ctr] = Client.Reader.ReadVariant();

            ScxComLinkBrowse result = new ScxComLinkBrowse( Node, ClientName + ".TagBrowse" );
            result.Connect( state );

            LogHelper.LogInfo( this, "GetTagBrowse( [OUT] )" );

            return result;
        }
        #endregion

        #region ITest Members

        /// <summary>
        /// Do an action that only experienced users will understand.
        /// </summary>
        /// <param name="action">Test action to do.</param>
        /// <param name="inStream">Stream of input data for the test, if any.</param>
        /// <param name="outStream">Stream of output data for the test, if any.</param>
        /// <exception cref="System.ObjectDisposedException">An attempt was made to use
        /// this instance after it has been disposed.</exception>
        /// <exception cref="System.ArgumentException">inStream is not readable.</exception>
        /// <exception cref="System.ArgumentException">inStream is not seekable.</exception>
        /// <exception cref="System.ArgumentException">outStream is specified but is not writable.</exception>
        void ITest.DoAction( ServerAction action, Stream inStream, Stream outStream )
        {
            // Is the instance still alive?
            if ( Client == null )
                throw new ObjectDisposedException( null );

            if ( inStream != null )
            {
                if ( !inStream.CanRead )
                    throw new ArgumentException( ExceptionMessages.Argument_StreamNotReadable, "inStream" );
                if ( !inStream.CanSeek )
                    throw new ArgumentException( ExceptionMessages.Argument_StreamNotSeekable, "inStream" );
            }
            if ( outStream != null )
            {
                if ( !outStream.CanWrite )
                    throw new ArgumentException( ExceptionMessages.Argument_StreamNotWritable, "outStream" );
            }

            LogHelper.LogInfo( this, "DoAction( [IN], action = {0}, inStream.Length = {1} )", action, inStream != null ? inStream.Length : 0 );

            Client.Reset();
            Client.Writer.Write( (int)action );
            // A null input stream is sent as a single 0.
            if ( inStream != null )
                Client.Writer.Write( inStream, (int)inStream.Length );
            else
                Client.Writer.Write( 0 );
            Client.SendRequest( ServerMethodCode.DoAction );

            // Reply data is read only when an output stream is given.
            if ( outStream != null )
                Client.Reader.ReadStream( outStream );

            LogHelper.LogInfo( this, "DoAction( [OUT] outStream.Length = {0} )", outStream != null ? outStream.Length : 0 );
        }
        #endregion
    }
}
