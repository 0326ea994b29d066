/*
 * Builds OPC server objects from a systems XML file. The constructor reads each System element's
 * name and Server host and port. CreateInstance matches the URL path to a system name, asks the
 * native ConnectToSystem for a server of the type chosen by the URL scheme, and wraps the returned
 * COM object in an OpcCom server class picked by the interfaces it implements. The opcae and opcda
 * schemes are handled; any other scheme, or an unknown system, gives null.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class RalriFenOpcFactory : Opc.Factory
    {
        private string _systemsXmlPath;
        private List<RalriFenSystem> _systems;

        /// <summary>
        /// Implicit values run from 0, so OpcDaServer is passed as 1 and OpcAeServer as 3.
        /// </summary>
        private enum ScxServerType
        {
            ScxServer,
            OpcDaServer,
            OpcHdaServer,
            OpcAeServer
        }

        private sealed class RalriFenSystem
        {
            public string Name { get; set; }
            public string Host { get; set; }
            public short Port { get; set; }
        }

        public RalriFenOpcFactory(string systemsXmlPath)
            : base(null, false)
        {
            _systemsXmlPath = systemsXmlPath;
            _systems = new List<RalriFenSystem>();
            InitializeAddressList();
        }

        public override Opc.IServer CreateInstance(Opc.URL url, Opc.ConnectData connectData)
        {
            Opc.IServer server = null;
            object objectReference = null;
            
            // The comparison ignores case through ToUpperInvariant; with duplicate names, Find
            // returns the first entry in file order.
            RalriFenSystem system = _systems.Find((RalriFenSystem sys) => sys.Name.ToUpperInvariant().Equals(url.Path.ToUpperInvariant()));
            if (system != null)
            {
                int serverType = 0;
                switch (url.Scheme)
                {
                    case "opcae":
                        serverType = (int)ScxServerType.OpcAeServer;
                        NativeMethods.ConnectToSystem(_systemsXmlPath, system.Name, serverType, true, out objectReference);
                        // If the object lacks IOPCEventServer, server stays null and the caller
                        // gets null.
                        if (typeof(OpcRcw.Ae.IOPCEventServer).IsInstanceOfType(objectReference))
                        {
                            server = new OpcCom.Ae.Server(url, objectReference);
                        }
                        break;
                    case "opcda":
                        serverType = (int)ScxServerType.OpcDaServer;
                        NativeMethods.ConnectToSystem(_systemsXmlPath, system.Name, serverType, true, out objectReference);
                        if (typeof(OpcRcw.Da.IOPCServer).IsInstanceOfType(objectReference))
                        {
                            // IOPCBrowse and IOPCItemIO are the interfaces OPC DA 3.0 adds; a
                            // server lacking them but exposing IOPCItemProperties gets the DA 2.0
                            // wrapper.
                            if (typeof(OpcRcw.Da.IOPCBrowse).IsInstanceOfType(objectReference) && typeof(OpcRcw.Da.IOPCItemIO).IsInstanceOfType(objectReference))
                            {
                                server = new OpcCom.Da.Server(url, objectReference);
                            }
                            else if (typeof(OpcRcw.Da.IOPCItemProperties).IsInstanceOfType(objectReference))
                            {
                                server = new OpcCom.Da20.Server(url, objectReference);
                            }
                            else
                            {
                                // A DA server matching neither set throws, whereas the AE path
                                // returns null in the matching case.
                                throw new NotSupportedException();
                            }
                        }
                        break;
                }
            }
            return server;
        }

        private void InitializeAddressList()
        {
            // With no path the list stays empty, so CreateInstance returns null for every URL.
            if (_systemsXmlPath == null)
            {
                return;
            }

            _systems.Clear();

            try
            {
                //Use an XDocument to get a convenient LINQ Tabular view of the address list
                XDocument xDoc = XDocument.Load(_systemsXmlPath);
                // Only IOException is caught. A missing attribute or Server element throws
                // NullReferenceException, and malformed XML throws from Load; both pass out of the
                // constructor.
                List<RalriFenSystem> systems = (from system in xDoc.Descendants("System")
                                                  select new RalriFenSystem
                                                  {
                                                      // The port is parsed as unsigned 16-bit and then
                                                      // reinterpreted: "502" gives 502, "65535" gives -1,
                                                      // and values above 65535 throw OverflowException.
                                                      Name = system.Attribute("name").Value,
                                                      Host = system.Element("Server").Attribute("name").Value,
                                                      Port = unchecked((short)UInt16.Parse(system.Element("Server").Attribute("port").Value, CultureInfo.CurrentCulture))
                                                  }).ToList();

                // The list is built first and added in one step, so a parse failure leaves
                // _systems empty after the Clear.
                _systems.AddRange(systems);
            }
            catch (IOException)
            {
            }
        }
    }
}
