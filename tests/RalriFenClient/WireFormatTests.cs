/*
 * Checks ScxComWriter and ScxComReader against each other, then runs ScxComClient against a Peer
 * on the loopback address. Connect runs the Peer's accept on a background task while the client
 * connects. Serve runs one read-and-reply exchange on a background task and returns the request
 * bytes. For each request, Serve is started first, then the client resets, writes and sends;
 * SendRequest leaves the reply in client.Reader or throws what the reply stands for. The test
 * class is itself the logging source handed to the client. The last tests save and load
 * ServerSystem through XML and look systems up by name.
 */
namespace Tests.RalriFenClient
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;
    using NLog;
    using global::RalriFen.Client;
    using global::RalriFen.Client.Advanced;
    using global::RalriFen.Logging;
    using Xunit;

    public class WireFormatTests : ILoggingSource
    {
        public Logger Log => LogManager.GetLogger("Tests");

        public void AddLogProperties(System.Collections.Generic.IDictionary<object, object> properties) { }

        /// <summary>
        /// Flush comes before ToArray, so the array holds everything the writer was given.
        /// </summary>
        private static byte[] Written(Action<ScxComWriter> write)
        {
            var stream = new MemoryStream();
            var writer = new ScxComWriter(stream);
            write(writer);
            writer.Flush();
            return stream.ToArray();
        }

        [Fact]
        public void WhatTheWriterWritesTheReaderReadsBack()
        {
            var when = new DateTimeOffset(2026, 12, 13, 8, 30, 0, TimeSpan.Zero);
            var acl = new AccessControlList { InheritedFromParent = true };
            acl.Add(new AccessControlEntry("Operator", ObjectPermissions.Read));
            byte[] bytes = Written(w =>
            {
                w.Write(string.Empty);
                w.Write("Pump 1");
                w.WriteBOOL(true);
                // Values are read back in the same order. Null, an empty string and both array
                // kinds must each return as written.
                foreach (object value in new object[] { null, true, 42, 2.5, when, "text", string.Empty, new[] { 1, 2, 3 }, new object[] { "a", 7 } })
                    w.WriteVariant(value);
                w.Write(acl);
            });

            var reader = new ScxComReader(new MemoryStream(bytes));
            Assert.Equal(string.Empty, reader.ReadString());
            Assert.Equal("Pump 1", reader.ReadString());
            Assert.True(reader.ReadBOOL());
            Assert.Null(reader.ReadVariant());
            Assert.Equal(true, reader.ReadVariant());
            Assert.Equal(42, reader.ReadVariant());
            Assert.Equal(2.5, reader.ReadVariant());
            Assert.Equal(when, reader.ReadVariant());
            Assert.Equal("text", reader.ReadVariant());
            Assert.Equal(string.Empty, reader.ReadVariant());
            Assert.Equal(new[] { 1, 2, 3 }, reader.ReadVariant());
            Assert.Equal(new object[] { "a", 7 }, reader.ReadVariant());
            AccessControlList read = reader.ReadAccessControlList();
            Assert.True(read.InheritedFromParent);
            Assert.Equal(ObjectPermissions.Read, (ObjectPermissions)read["Operator"].Permissions);
            // The reader ends exactly at the end of the data, so no written value was left unread.
            Assert.Equal(bytes.Length, reader.BaseStream.Position);
        }

        private ScxComClient Connect(Peer peer, bool compression, int build, uint status = 0x00040200)
        {
            // AcceptSocket blocks until the client connects, so it runs on another task. The Wait
            // in finally joins that task even when Connect throws.
            var accept = Task.Run(() => peer.Accept(status, 6, 69, build));
            var client = ScxComClient.CreateClient(ConnectionType.Standard, this);
            try
            {
                // The build passed to Connect decides, through the Peer's handshake reply, whether
                // checksums are used.
                client.Connect(new ServerNode(ConnectionType.Standard, "127.0.0.1", peer.Port) { UseCompression = compression }, LinkType.Scx);
            }
            finally
            {
                accept.Wait();
            }
            return client;
        }

        private static Task<byte[]> Serve(Peer peer, Func<byte[], bool, byte[]> answer, uint status = 0, bool compress = false, bool corruptCrc = false)
        {
            return Task.Run(() =>
            {
                byte[] request = peer.ReadRequest(out bool compressed);
                peer.Reply(status, answer(request, compressed), compress, corruptCrc);
                return request;
            });
        }

        [Fact]
        public void LargeBodiesGoCompressedBothWays()
        {
            // Ten characters repeated 40 times give a 400-character name.
            string name = string.Concat(Enumerable.Repeat("Area1.Pump", 40));
            using (var peer = new Peer())
            using (ScxComClient client = Connect(peer, true, 3500))
            {
                var served = Serve(peer, (request, compressed) =>
                {
                    Assert.True(compressed);
                    return Written(w => w.Write(name + ".Reply"));
                }, compress: true);
                client.Reset();
                client.Writer.Write(name);
                client.SendRequest(ServerMethodCode.FindObject);

                Assert.Equal(name + ".Reply", client.Reader.ReadString());
                var sent = new ScxComReader(new MemoryStream(served.Result));
                // The request body starts with the method code as an Int32, followed by what the
                // client wrote.
                Assert.Equal(ServerMethodCode.FindObject, sent.ReadInt32());
                Assert.Equal(name, sent.ReadString());
            }
        }

        [Fact]
        public void AnExceptionReplyIsRebuiltAsTheTypeTheServerNames()
        {
            using (var peer = new Peer())
            using (ScxComClient client = Connect(peer, false, 3500))
            {
                // A status of 1 with a type name, a message and an object id comes back as that
                // exception type carrying both values.
                Serve(peer, (r, c) => Written(w => { w.Write("InvalidObjectException"); w.Write("No object 42"); w.Write(42); }), status: 1);
                client.Reset();
                var error = Assert.Throws<InvalidObjectException>(() => client.SendRequest(ServerMethodCode.LookupObject));
                Assert.Equal("No object 42", error.Message);
                Assert.Equal(42, (int)error.ObjectId);

                // A type name the client does not know becomes a CommunicationsException.
                Serve(peer, (r, c) => Written(w => { w.Write("NoSuchException"); w.Write("?"); }), status: 1);
                client.Reset();
                Assert.Throws<CommunicationsException>(() => client.SendRequest(ServerMethodCode.LookupObject));
            }
        }

        [Fact]
        public void ChecksumsAreStandardCrc32AndAMismatchIsRefused()
        {
            using (var peer = new Peer())
            using (ScxComClient client = Connect(peer, false, 3600))
            {
                // Build 3600 is at least 3568, so checksums are in use on this link.
                Assert.True(peer.Checksums);
                var served = Serve(peer, (r, c) => Written(w => w.Write("ok")));
                client.Reset();
                client.SendRequest(ServerMethodCode.GetServerState);
                Assert.Equal("ok", client.Reader.ReadString());
                // The first exchange must finish before the next Serve, so two tasks never read
                // the same socket at once.
                served.Wait();

                // Only the body CRC is wrong here, and the client reports the body as corrupt.
                Serve(peer, (r, c) => Written(w => w.Write("ok")), corruptCrc: true);
                client.Reset();
                var error = Assert.Throws<CommunicationsException>(() => client.SendRequest(ServerMethodCode.GetServerState));
                Assert.Contains("body is corrupt", error.Message);
            }
        }

        [Fact]
        public void TheEventLoopEndsQuietlyOnceItsConnectionIsClosed()
        {
            using (var peer = new Peer())
            using (ScxComClient client = Connect(peer, false, 3500))
            {
                client.Disconnect();
                // After Disconnect, starting the event receive returns null rather than throwing.
                Assert.Null(client.BeginReceiveEvent(result => { }));
            }
        }

        [Fact]
        public void AFailedHandshakeStatusIsRefused()
        {
            using (var peer = new Peer())
            {
                // For any other status the Peer sends no version, and Connect fails with a message
                // saying the server is not licensed.
                var error = Assert.Throws<CommunicationsException>(() => Connect(peer, false, 3500, 0x80040203));
                Assert.Contains("not licensed", error.Message);
            }
        }

        [Fact]
        public void ServerSystemsSaveAndLoadThroughXml()
        {
            var system = new ServerSystem("Plant") { IsEnabled = false };
            system.Nodes[0] = new ServerNode(ConnectionType.Standard, "scada-a", 6000) { UseCompression = false, Cost = 3, RequestTimeout = TimeSpan.FromSeconds(5) };
            // Slot 1 is left empty and loads back as null; a node built with no arguments loads
            // with ServerNode.DefaultPort.
            system.Nodes[2] = new ServerNode();
            var xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml))
                system.Save(writer);

            var loaded = new ServerSystem(XmlReader.Create(new StringReader(xml.ToString())));
            Assert.Equal("Plant", loaded.Name);
            Assert.False(loaded.IsEnabled);
            Assert.Equal("scada-a:6000", loaded.Nodes[0].ToString());
            Assert.False(loaded.Nodes[0].UseCompression);
            Assert.Equal(3, loaded.Nodes[0].Cost);
            Assert.Equal(TimeSpan.FromSeconds(5), loaded.Nodes[0].RequestTimeout);
            Assert.Null(loaded.Nodes[1]);
            Assert.Equal(ServerNode.DefaultPort, loaded.Nodes[2].Port);

            // A value for IsEnabled that is not a boolean makes loading throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new ServerSystem(XmlReader.Create(new StringReader("<System><Name>x</Name><IsEnabled>maybe</IsEnabled></System>"))));
        }

        [Fact]
        public void ARenamedSystemIsFoundByItsNewName()
        {
            var system = new ServerSystem("Plant");
            var systems = new ServerSystemCollection { system };
            // The collection looks systems up by their current name, so a rename takes effect
            // without re-adding the system.
            system.Name = "Works";
            Assert.Same(system, systems["Works"]);
            Assert.False(systems.Contains("Plant"));
        }
    }
}
