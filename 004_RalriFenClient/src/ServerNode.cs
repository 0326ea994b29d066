/*
 * Describes one server: where it is reached, with what options, and how often and how long it is
 * polled. The constructor sets every default; Load overwrites only the values whose elements are
 * present, so a node loaded from partial XML keeps the rest. Save and Load round-trip through one
 * child element per property, with timeouts as XML duration text. Connect builds a
 * ScxComLinkServer for this node and returns it already connected.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;
using RalriFen.Client.Advanced;

namespace RalriFen.Client
{
    /// <summary>
    /// A server of a server system: where it is reached, how, and how it is watched.
    /// </summary>
    public sealed class ServerNode
    {
        /// <summary>The server's default TCP port.</summary>
        public const int DefaultPort = 5481;

        /// <summary>
        /// Defaults to a Standard connection to localhost on DefaultPort.
        /// </summary>
        public ServerNode()
            : this(ConnectionType.Standard, "localhost", DefaultPort)
        {
        }

        public ServerNode(ConnectionType connectionType, string hostName, int port)
        {
            ConnectionType = connectionType;
            HostName = hostName;
            Port = port;
            UseCompression = true;
            Cost = 1;
            // PollInterval is a plain millisecond count, while the three timeouts are TimeSpans.
            PollInterval = 5000;
            ConnectTimeout = TimeSpan.FromSeconds(10);
            RequestTimeout = TimeSpan.FromSeconds(60);
            PollTimeout = TimeSpan.FromSeconds(10);
        }

        public ConnectionType ConnectionType { get; set; }

        public string HostName { get; set; }

        public int Port { get; set; }

        /// <summary>Whether large messages to and from the server are compressed.</summary>
        public bool UseCompression { get; set; }

        /// <summary>The cost of using this server; the system prefers the cheapest available one.</summary>
        public int Cost { get; set; }

        /// <summary>Milliseconds between two polls of the server's state.</summary>
        public int PollInterval { get; set; }

        public TimeSpan ConnectTimeout { get; set; }

        public TimeSpan RequestTimeout { get; set; }

        /// <summary>How long a poll of the server's state may take.</summary>
        public TimeSpan PollTimeout { get; set; }

        /// <summary>Connects a client of the given name to the server.</summary>
        internal IServer Connect(string clientName)
        {
            var server = new ScxComLinkServer(this, clientName);
            // Any failure during Connect disposes the half-built link and rethrows with the
            // original stack; on success the open server goes to the caller.
            try
            {
                server.Connect(false);
            }
            catch
            {
                server.Dispose();
                throw;
            }

            return server;
        }

        internal void Save(XmlWriter writer)
        {
            writer.WriteStartElement("Node");
            // The enum is saved by name, which Load reads back with Enum.Parse; an unknown name
            // throws there.
            writer.WriteElementString("ConnectionType", ConnectionType.ToString());
            writer.WriteElementString("HostName", HostName);
            Write(writer, "Port", Port);
            Write(writer, "UseCompression", UseCompression);
            Write(writer, "Cost", Cost);
            Write(writer, "PollInterval", PollInterval);
            Write(writer, "ConnectTimeout", ConnectTimeout);
            Write(writer, "RequestTimeout", RequestTimeout);
            Write(writer, "PollTimeout", PollTimeout);
            writer.WriteEndElement();
        }

        /// <summary>Reads a node that <see cref="Save"/> wrote; a missing element keeps its default.</summary>
        internal void Load(XPathNavigator navigator)
        {
            // A missing element leaves the current value, which is the constructor default on a
            // fresh node.
            XPathNavigator value = navigator.SelectSingleNode("ConnectionType");
            if (value != null)
                ConnectionType = (ConnectionType)Enum.Parse(typeof(ConnectionType), value.Value);
            value = navigator.SelectSingleNode("HostName");
            if (value != null)
                HostName = value.Value;
            // Malformed text throws rather than falling back to the default; the default is used
            // only when the element is absent.
            Port = Read(navigator, "Port", Port, v => v.ValueAsInt);
            UseCompression = Read(navigator, "UseCompression", UseCompression, v => v.ValueAsBoolean);
            Cost = Read(navigator, "Cost", Cost, v => v.ValueAsInt);
            PollInterval = Read(navigator, "PollInterval", PollInterval, v => v.ValueAsInt);
            // Durations use the XML duration form, e.g. 10 seconds as "PT10S".
            ConnectTimeout = Read(navigator, "ConnectTimeout", ConnectTimeout, v => XmlConvert.ToTimeSpan(v.Value));
            RequestTimeout = Read(navigator, "RequestTimeout", RequestTimeout, v => XmlConvert.ToTimeSpan(v.Value));
            PollTimeout = Read(navigator, "PollTimeout", PollTimeout, v => XmlConvert.ToTimeSpan(v.Value));
        }

        public override string ToString()
        {
            // Invariant culture keeps the port free of culture-specific formatting, giving e.g.
            // "localhost:5481".
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", HostName, Port);
        }

        private static void Write(XmlWriter writer, string name, object value)
        {
            writer.WriteStartElement(name);
            // A TimeSpan is first turned into duration text; ints and bools go to WriteValue as
            // typed, so bools appear as "true" or "false", which ValueAsBoolean reads back.
            writer.WriteValue(value is TimeSpan ? XmlConvert.ToString((TimeSpan)value) : value);
            writer.WriteEndElement();
        }

        private static T Read<T>(XPathNavigator navigator, string name, T defaultValue, Func<XPathNavigator, T> read)
        {
            XPathNavigator value = navigator.SelectSingleNode(name);
            // Only the first matching child is read.
            return value == null ? defaultValue : read(value);
        }
    }

    public sealed class ServerNodeEventArgs : EventArgs
    {
        public ServerNodeEventArgs(ServerNode node)
        {
            Node = node;
        }

        public ServerNode Node { get; private set; }
    }

    /// <summary>
    /// The state of a server.
    /// </summary>
    public sealed class ServerStateDetails
    {
        /// <summary>
        /// The constructor and setters are internal, so only the library fills in a state.
        /// </summary>
        internal ServerStateDetails()
        {
        }

        public ServerState State { get; internal set; }

        public string StateDescription { get; internal set; }

        public DateTimeOffset StateChangeTime { get; internal set; }
    }
}
