/*
 * Plays the server end of one client link on the loopback address. Accept must run first: it takes
 * the connection, reads the client's opening message, and answers with a status and, for one
 * status value, a version that switches checksums on. ReadRequest and Reply then frame messages as
 * a status or flag word, an optional checked header, and a length-prefixed body that may be
 * deflated. One Crc32 is shared by reading and writing; it is reset at the start of each message
 * and after each checked CRC, so every CRC covers only its own section.
 */
namespace Tests.RalriFenClient
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using ICSharpCode.SharpZipLib.Checksum;
    using ICSharpCode.SharpZipLib.Zip.Compression;

    /// <summary>The server's side of one link, played by a test on 127.0.0.1.</summary>
    internal sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reports once Start has run.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Crc32 _crc = new Crc32();
        private Socket _socket;
        private uint _replyId;
        private BinaryReader _reader;
        private BinaryWriter _writer;

        public Peer()
        {
            _listener.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public bool Checksums { get; private set; }

        /// <summary>Accepts the link and answers the handshake with the status and version given.</summary>
        public void Accept(uint status, int major, int minor, int build)
        {
            _socket = _listener.AcceptSocket();
            var stream = new NetworkStream(_socket);
            // Reading chars as UTF-16 lets ReadChars take the opening message's string by its char
            // count.
            _reader = new BinaryReader(stream, Encoding.Unicode);
            _writer = new BinaryWriter(stream);
            _reader.ReadInt32();
            _reader.ReadInt32();
            _reader.ReadChars(_reader.ReadInt32());
            _reader.ReadInt32();
            _writer.Write(status);
            // Only this status is followed by a zero word and the version. The version is packed
            // as major << 24 | minor << 16 | build: 6, 69 and 3500 give 0x06450DAC. Checksums are
            // on from build 3568, so 3500 leaves them off and 3600 turns them on.
            if (status == 0x00040200)
            {
                _writer.Write(0);
                _writer.Write(major << 24 | minor << 16 | build);
                Checksums = build >= 3568;
            }
        }

        /// <summary>Reads a request; gives its body (request code first) and whether it came compressed.</summary>
        public byte[] ReadRequest(out bool compressed)
        {
            _crc.Reset();
            // A compressed request has 1 in the first byte of its first word.
            compressed = Read(4)[0] == 1;
            if (Checksums)
            {
                // The header's second word goes into the CRC, and CheckCrc then compares the CRC
                // of those eight bytes with the next four.
                Read(4);
                CheckCrc();
            }
            byte[] body = ReadBody();
            if (Checksums)
                CheckCrc();
            return body;
        }

        /// <summary>Sends a reply; a wrong body CRC when asked.</summary>
        public void Reply(uint status, byte[] body, bool compress = false, bool corruptCrc = false)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            _crc.Reset();
            writer.Write(status);
            if (Checksums)
            {
                // Reply ids start at 0 and rise by one per reply; the header CRC covers the status
                // and the id.
                writer.Write(_replyId++);
                _crc.Update(new ArraySegment<byte>(reply.ToArray()));
                writer.Write((uint)_crc.Value);
            }
            // The body CRC starts here, so it covers the length word as well as the body bytes.
            long bodyStart = reply.Length;
            if (compress)
            {
                var deflater = new Deflater();
                deflater.SetInput(body);
                deflater.Finish();
                var buffer = new byte[body.Length + 64];
                int length = deflater.Deflate(buffer);
                // The high bit of the length word marks a deflated body; the low 31 bits hold the
                // deflated length.
                writer.Write(length | unchecked((int)0x80000000));
                writer.Write(buffer, 0, length);
            }
            else
            {
                writer.Write(body.Length);
                writer.Write(body);
            }
            if (Checksums)
            {
                _crc.Reset();
                _crc.Update(new ArraySegment<byte>(reply.ToArray(), (int)bodyStart, (int)(reply.Length - bodyStart)));
                // Adding 1 to the true CRC makes the client see a mismatch.
                writer.Write((uint)_crc.Value + (corruptCrc ? 1u : 0u));
            }
            // The whole reply is built first and then written in one piece.
            _writer.Write(reply.ToArray());
        }

        public void Dispose()
        {
            _socket?.Close();
            _listener.Stop();
        }

        private byte[] ReadBody()
        {
            int length = BitConverter.ToInt32(Read(4), 0);
            // With the high bit clear, the word is a plain byte count. Otherwise deflated chunks
            // are read, each after its own length word, until the inflater reports the stream
            // finished.
            if ((length & 0x80000000) == 0)
                return Read(length);

            var inflater = new Inflater();
            var body = new MemoryStream();
            var buffer = new byte[64 * 1024];
            while (true)
            {
                inflater.SetInput(Read(length & 0x7FFFFFFF));
                int inflated;
                while ((inflated = inflater.Inflate(buffer)) > 0)
                    body.Write(buffer, 0, inflated);
                if (inflater.IsFinished)
                    return body.ToArray();
                length = BitConverter.ToInt32(Read(4), 0);
            }
        }

        private byte[] Read(int count)
        {
            byte[] bytes = _reader.ReadBytes(count);
            // Every byte read through this method counts toward the running CRC.
            _crc.Update(new ArraySegment<byte>(bytes));
            return bytes;
        }

        private void CheckCrc()
        {
            uint expected = (uint)_crc.Value;
            // The CRC is read straight from the reader, so its own bytes stay out of the running
            // CRC, and the reset starts the next section afresh.
            if (BitConverter.ToUInt32(_reader.ReadBytes(4), 0) != expected)
                throw new InvalidDataException("CRC");
            _crc.Reset();
        }
    }
}
