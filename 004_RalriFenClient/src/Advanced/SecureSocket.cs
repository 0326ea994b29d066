/*
 * Wraps a socket so the link can send and receive exact byte counts while keeping a running
 * checksum and, in a secure session, encryption and authentication. Outgoing bytes go through the
 * CRC and the write HMAC as plain text, then through the write cipher; incoming bytes are read in
 * full, decrypted in place, then fed to the read HMAC and the CRC, so both cover plain text. Each
 * message must end with WriteComplete or ReadComplete, which sends or checks the HMAC and restarts
 * it. The cipher counters never restart, so both sides must pass the same bytes, MACs included, in
 * the same order.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// The socket a link reads and writes through. Reads and writes are whole; a CRC-32 runs over
    /// every byte sent and received since the last <see cref="ResetCrc"/>. In a secure session the
    /// bytes are encrypted (AES in counter mode, one key and IV each way) and every message ends
    /// with an HMAC-SHA1 of its plain bytes.
    /// </summary>
    internal sealed class SecureSocket
    {
        static readonly uint[] crcTable = CreateCrcTable();

        readonly Socket socket;
        /// <summary>
        /// The register starts at all ones and Crc complements it, so with no bytes since ResetCrc,
        /// Crc is 0.
        /// </summary>
        uint crc;
        /// <summary>
        /// Arguments of the pending BeginReceive, kept for EndReceive; only one receive can be
        /// pending at a time.
        /// </summary>
        byte[] pendingBuffer;
        int pendingOffset;
        int pendingSize;
        CounterCipher readCipher;
        CounterCipher writeCipher;
        HMAC readHmac;
        HMAC writeHmac;

        public SecureSocket(Socket socket)
        {
            this.socket = socket;
            ResetCrc();
        }

        public bool Secure { get; private set; }

        public bool Connected { get { return socket.Connected; } }

        public bool CalculateChecksums { get; set; }

        public uint Crc { get { return ~crc; } }

        public void ResetCrc() { crc = 0xFFFFFFFF; }

        public void Shutdown(SocketShutdown how) { socket.Shutdown(how); }

        public void Close() { socket.Close(); }

        public void Write(byte[] buffer, int offset, int size)
        {
            UpdateCrc(buffer, offset, size);
            byte[] data = buffer;
            if (Secure)
            {
                // The HMAC sees the plain bytes; Transform returns a new array starting at index
                // 0, so offset is reset and the caller's buffer is left as it was.
                writeHmac.TransformBlock(buffer, offset, size, null, 0);
                data = writeCipher.Transform(buffer, offset, size);
                offset = 0;
            }
            while (size > 0)
            {
                int sent = socket.Send(data, offset, size, SocketFlags.None);
                offset += sent;
                size -= sent;
            }
        }

        public int Read(byte[] buffer, int offset, int size)
        {
            ReadRaw(buffer, offset, size);
            Received(buffer, offset, size);
            return size;
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            pendingBuffer = buffer;
            pendingOffset = offset;
            pendingSize = size;
            return socket.BeginReceive(buffer, offset, size, flags, callback, state);
        }

        /// <summary>Completes a receive with all the bytes asked for; 0 when the peer has closed.</summary>
        public int EndReceive(IAsyncResult result)
        {
            // The asynchronous receive may return fewer bytes; the rest are read synchronously,
            // and only then is the whole range decrypted, so the key stream stays in order. A
            // first read of 0 means the peer closed, and 0 is returned with nothing decrypted.
            int received = socket.EndReceive(result);
            if (received == 0)
                return 0;
            if (received < pendingSize)
                ReadRaw(pendingBuffer, pendingOffset + received, pendingSize - received);
            Received(pendingBuffer, pendingOffset, pendingSize);
            return pendingSize;
        }

        /// <summary>Ends a message sent: in a secure session, sends its HMAC.</summary>
        public void WriteComplete()
        {
            if (!Secure)
                return;
            // Finishing with an empty block closes the hash over every plain byte written since
            // the last Initialize, which then restarts it for the next message.
            writeHmac.TransformFinalBlock(new byte[0], 0, 0);
            byte[] mac = writeHmac.Hash;
            writeHmac.Initialize();
            // The 20-byte MAC is encrypted with the same write key stream, so it also advances the
            // counter.
            byte[] data = writeCipher.Transform(mac, 0, mac.Length);
            socket.Send(data);
        }

        /// <summary>Ends a message received: in a secure session, checks its HMAC.</summary>
        public void ReadComplete()
        {
            if (!Secure)
                return;
            readHmac.TransformFinalBlock(new byte[0], 0, 0);
            byte[] expected = readHmac.Hash;
            readHmac.Initialize();
            var mac = new byte[expected.Length];
            // The MAC bytes are read raw and decrypted here, not through Received, so they stay
            // out of the HMAC and the CRC.
            ReadRaw(mac, 0, mac.Length);
            mac = readCipher.Transform(mac, 0, mac.Length);
            for (int b = 0; b < mac.Length; b++)
            {
                if (mac[b] != expected[b])
                    throw new CommunicationsException(ExceptionMessages.Communications_HMACMismatch);
            }
        }

        public void StartSecureSession(byte[] readHmacKey, byte[] writeHmacKey, byte[] readKey, byte[] writeKey, byte[] readIV, byte[] writeIV)
        {
            readHmac = new HMACSHA1(readHmacKey);
            writeHmac = new HMACSHA1(writeHmacKey);
            readCipher = new CounterCipher(readKey, readIV);
            writeCipher = new CounterCipher(writeKey, writeIV);
            Secure = true;
        }

        public void EndSecureSession()
        {
            Secure = false;
            readHmac.Dispose();
            writeHmac.Dispose();
            readCipher = writeCipher = null;
        }

        void ReadRaw(byte[] buffer, int offset, int size)
        {
            while (size > 0)
            {
                // Receive can return part of the request; 0 means the peer closed, which throws
                // instead of returning a short read.
                int received = socket.Receive(buffer, offset, size, SocketFlags.None);
                if (received == 0)
                    throw new CommunicationsException(ExceptionMessages.Communications_ConnectionCloseByServer);
                offset += received;
                size -= received;
            }
        }

        void Received(byte[] buffer, int offset, int size)
        {
            if (Secure)
            {
                byte[] plain = readCipher.Transform(buffer, offset, size);
                Array.Copy(plain, 0, buffer, offset, size);
                readHmac.TransformBlock(buffer, offset, size, null, 0);
            }
            UpdateCrc(buffer, offset, size);
        }

        void UpdateCrc(byte[] buffer, int offset, int size)
        {
            // Table-driven update, one byte per step: the low byte of the register XOR the data
            // byte picks the entry, which is XORed with the register shifted right by eight.
            for (int b = offset; b < offset + size; b++)
                crc = crcTable[(crc ^ buffer[b]) & 0xFF] ^ (crc >> 8);
        }

        static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Each entry is its index pushed through eight shift steps, XORing in the constant
                // whenever the bit shifted out is 1; entry 0 stays 0.
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>AES in counter mode: the key stream is the encrypted counter, which starts at the IV.</summary>
        sealed class CounterCipher
        {
            readonly ICryptoTransform encryptor;
            readonly byte[] counter = new byte[16];
            readonly byte[] keyStream = new byte[16];
            /// <summary>
            /// Starting at 16 makes the first Transform generate a key stream block before it uses
            /// any byte.
            /// </summary>
            int used = 16;

            public CounterCipher(byte[] key, byte[] iv)
            {
                var aes = Aes.Create();
                // ECB without padding is used only to encrypt single 16-byte counter blocks, which
                // is why the encryptor gets no IV.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                encryptor = aes.CreateEncryptor(key, null);
                // An IV shorter than 16 bytes leaves the remaining counter bytes 0; a longer one
                // is cut at 16.
                Array.Copy(iv, counter, Math.Min(iv.Length, counter.Length));
            }

            public byte[] Transform(byte[] buffer, int offset, int size)
            {
                var result = new byte[size];
                for (int b = 0; b < size; b++)
                {
                    if (used == keyStream.Length)
                    {
                        encryptor.TransformBlock(counter, 0, counter.Length, keyStream, 0);
                        // Increments the counter as a big-endian number: the last byte goes up and
                        // carries leftward while it wraps to 0, so ...00 FF becomes ...01 00.
                        for (int c = counter.Length - 1; c >= 0 && ++counter[c] == 0; c--) { }
                        used = 0;
                    }
                    // XOR makes the same routine encrypt and decrypt; the key stream position
                    // carries over between calls, so a 5-byte call then a 20-byte call use key
                    // stream bytes 0-4 and 5-24.
                    result[b] = (byte)(buffer[offset + b] ^ keyStream[used++]);
                }
                return result;
            }
        }
    }
}
