// One TCP link of the stand-in server: the handshake, requests and replies, and events, in the
// wire format that 004's ScxComClientTcp, ScxComReader and ScxComWriter define, and in a secure
// session as its SecureSocket: encrypted each way, each message followed by its HMAC-SHA1.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace RalriFenServer
{
    internal sealed class Link
    {
        public const int LinkTypeBrowse = 2;
        public const int LinkTypeAdvise = 20;

        private readonly Socket socket;
        private readonly Crc32 crc = new Crc32();
        private readonly object writeLock = new object();
        private uint sendId;
        private CounterCipher readCipher, writeCipher;
        private HMAC readMac, writeMac;

        public Link(Socket socket, int version)
        {
            this.socket = socket;
            ReadInt();                                  // the client's version
            LinkType = ReadInt();
            ClientId = Encoding.Unicode.GetString(Read(ReadInt() * 2)).TrimEnd('\0');
            ReadInt();
            Send(BitConverter.GetBytes(0x00040200));
            Send(BitConverter.GetBytes(0));
            Send(BitConverter.GetBytes(version));
        }

        public int LinkType { get; private set; }

        public string ClientId { get; private set; }

        public bool Secure => readCipher != null;

        /// <summary>Starts a secure session with the keys of Secure.Keys, or ends it with null.</summary>
        public void Keys(byte[] keys)
        {
            byte[] Part(int offset, int length) => keys.Skip(offset).Take(length).ToArray();
            readMac = keys == null ? null : new HMACSHA1(Part(0, 20));
            writeMac = keys == null ? null : new HMACSHA1(Part(20, 20));
            readCipher = keys == null ? null : new CounterCipher(Part(40, 32), Part(104, 16));
            writeCipher = keys == null ? null : new CounterCipher(Part(72, 32), Part(120, 16));
        }

        /// <summary>Reads a request: its code, and a reader over the rest of its body.</summary>
        public BinaryReader ReadRequest(out int code)
        {
            crc.Reset();
            ReadInt();
            ReadInt();
            CheckCrc();
            byte[] body = ReadBody();
            CheckCrc();
            if (Secure)
            {
                readMac.TransformFinalBlock(new byte[0], 0, 0);
                if (!readCipher.Transform(Receive(20)).SequenceEqual(readMac.Hash))
                    throw new InvalidDataException("HMAC mismatch from " + ClientId);
                readMac.Initialize();
            }
            var reader = new BinaryReader(new MemoryStream(body), Encoding.Unicode);
            code = reader.ReadInt32();
            return reader;
        }

        public void Reply(uint status, byte[] body)
        {
            Send((int)status, body);
        }

        /// <summary>An event on an advise link, for the client's link with the id given.</summary>
        public void Event(int linkId, byte[] body)
        {
            Send(linkId, body);
        }

        /// <summary>A reply's status or an event's link id, the send counter, the body, and their checksums.</summary>
        private void Send(int head, byte[] body)
        {
            var frame = new MemoryStream();
            var w = new BinaryWriter(frame);
            w.Write(head);
            lock (writeLock)
            {
                w.Write(sendId++);
                var sum = new Crc32();
                sum.Update(new ArraySegment<byte>(frame.ToArray()));
                w.Write((uint)sum.Value);
                long start = frame.Length;
                w.Write(body.Length);
                w.Write(body);
                sum.Reset();
                sum.Update(new ArraySegment<byte>(frame.ToArray(), (int)start, (int)(frame.Length - start)));
                w.Write((uint)sum.Value);
                Send(frame.ToArray());
            }
        }

        private byte[] ReadBody()
        {
            int length = ReadInt();
            if ((length & 0x80000000) == 0)
                return Read(length);

            var inflater = new Inflater();
            var body = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                inflater.SetInput(Read(length & 0x7FFFFFFF));
                int inflated;
                while ((inflated = inflater.Inflate(buffer)) > 0)
                    body.Write(buffer, 0, inflated);
                if (inflater.IsFinished)
                    return body.ToArray();
                length = ReadInt();
            }
        }

        private void CheckCrc()
        {
            uint expected = (uint)crc.Value;
            if (BitConverter.ToUInt32(ReadRaw(4), 0) != expected)
                throw new InvalidDataException("CRC mismatch from " + ClientId);
            crc.Reset();
        }

        private int ReadInt()
        {
            return BitConverter.ToInt32(Read(4), 0);
        }

        private byte[] Read(int count)
        {
            byte[] bytes = ReadRaw(count);
            crc.Update(new ArraySegment<byte>(bytes));
            return bytes;
        }

        private byte[] ReadRaw(int count)
        {
            byte[] bytes = Receive(count);
            if (!Secure)
                return bytes;
            bytes = readCipher.Transform(bytes);
            readMac.TransformBlock(bytes, 0, count, null, 0);
            return bytes;
        }

        private byte[] Receive(int count)
        {
            var bytes = new byte[count];
            for (int done = 0; done < count;)
            {
                int received = socket.Receive(bytes, done, count - done, SocketFlags.None);
                if (received == 0)
                    throw new EndOfStreamException();
                done += received;
            }
            return bytes;
        }

        private void Send(byte[] bytes)
        {
            if (Secure)
                bytes = writeCipher.Transform(bytes.Concat(writeMac.ComputeHash(bytes)).ToArray());
            socket.Send(bytes);
        }
    }
}
