using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Torleren.PelnoVik.RuntimeConfiguration
{
    public enum ServerTypeWrapper
    {
        Alarm,
        Database,
        Report,
        Trend,
        OpcDaServer
    }

    /// <summary>
    /// A component of the project that runs on a node, with the CPUs it may use ("0,2"; empty
    /// for all).
    /// </summary>
    public abstract class TorlerenComponentWrapper
    {
        private readonly string _cpus;
        private readonly string _name;

        protected TorlerenComponentWrapper(XElement element)
        {
            _name = (string)element.Attribute("Name") ?? string.Empty;
            _cpus = (string)element.Attribute("CPUs") ?? string.Empty;
        }

        public string GetName()
        {
            return _name;
        }

        public string GetCPUAffinity()
        {
            return _cpus;
        }
    }

    public class TorlerenClientWrapper : TorlerenComponentWrapper
    {
        public TorlerenClientWrapper(XElement element) : base(element)
        {
        }
    }

    public class TorlerenServerWrapper : TorlerenComponentWrapper
    {
        private readonly string _cluster;
        private readonly ServerTypeWrapper _type;

        public TorlerenServerWrapper(XElement element) : base(element)
        {
            _cluster = (string)element.Attribute("Cluster") ?? string.Empty;
            _type = (ServerTypeWrapper)Enum.Parse(typeof(ServerTypeWrapper), (string)element.Attribute("Type"), true);
        }

        public string GetCluster()
        {
            return _cluster;
        }

        /// <summary>The kind of server.</summary>
        public new ServerTypeWrapper GetType()
        {
            return _type;
        }
    }

    /// <summary>
    /// The project's system configuration: SystemConfiguration.xml in the project's RUN folder
    /// names the nodes and the clients and servers each runs. This computer's node is [LAN] Node
    /// of the INI file, else the computer's name.
    /// </summary>
    public class SystemConfigurationWrapper : IDisposable
    {
        public const string FileName = "SystemConfiguration.xml";

        private readonly string _iniPath;
        private readonly string _computerName;
        private XElement _nodes;

        public SystemConfigurationWrapper(string iniPath, string computerName)
        {
            _iniPath = iniPath;
            _computerName = computerName;
        }

        /// <summary>
        /// Loads the configuration of the project the INI file runs; false when there is none.
        /// </summary>
        public bool Initialise()
        {
            DiskAid.SetTorlerenIniFilePath(_iniPath);
            if (DiskAid.ValidateTorlerenIniFile() == 0)
                return false;
            string file = Path.Combine(TorlerenParameterWrapper.GetEnvStr("CTEDIT", "RUN", string.Empty), FileName);
            _nodes = File.Exists(file) ? XElement.Load(file) : new XElement("SystemConfiguration");
            return true;
        }

        public bool IsMultiProcess()
        {
            return (bool?)MyNode.Attribute("MultiProcess") ?? false;
        }

        public List<TorlerenComponentWrapper> GetMyComponentList()
        {
            return Components(MyNode).ToList();
        }

        /// <summary>
        /// True when a server of this node is configured on another node as well.
        /// </summary>
        public bool IsMyDuplicateServer()
        {
            var mine = Components(MyNode).OfType<TorlerenServerWrapper>().Select(Key).ToList();
            return Nodes.Where(n => n != MyNode).SelectMany(Components).OfType<TorlerenServerWrapper>().Any(s => mine.Contains(Key(s)));
        }

        public void Dispose()
        {
            _nodes = null;
        }

        private IEnumerable<XElement> Nodes
        {
            get
            {
                if (_nodes == null)
                    throw new NotInitialisedException("The system configuration is not loaded.");
                return _nodes.Elements("Node");
            }
        }

        private XElement MyNode
        {
            get
            {
                string name = string.IsNullOrEmpty(_computerName) ? TorlerenParameterWrapper.GetEnvStr("LAN", "Node", Environment.MachineName) : _computerName;
                return Nodes.FirstOrDefault(n => string.Equals((string)n.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase)) ?? new XElement("Node");
            }
        }

        private static IEnumerable<TorlerenComponentWrapper> Components(XElement node)
        {
            foreach (XElement element in node.Elements())
            {
                if (element.Name == "Client")
                    yield return new TorlerenClientWrapper(element);
                else if (element.Name == "Server")
                    yield return new TorlerenServerWrapper(element);
            }
        }

        private static string Key(TorlerenServerWrapper server)
        {
            return server.GetType() + ":" + server.GetCluster() + "." + server.GetName();
        }
    }
}
