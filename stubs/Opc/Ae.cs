// Stand-in for the alarms-and-events part of the OPC classic .NET API (namespaces Opc.Ae and
// OpcCom.Ae) that 011 names, written from 011's callers: Opc.Ae.Server connects through a factory
// and passes each call to the events server the factory found (an Opc.Ae.IServer), or throws
// NotConnectedException while it has none.
using System;
using System.Collections.Generic;

namespace Opc.Ae
{
    [Flags]
    public enum EventType
    {
        Simple = 1,
        Tracking = 2,
        Condition = 4,
        All = Simple | Tracking | Condition,
    }

    public enum ServerState
    {
        running = 1,
        failed,
        noConfig,
        suspended,
        test,
        commFault,
        CommFault = commFault,
    }

    public enum BrowseType
    {
        Area,
        Source,
    }

    public delegate void ServerShutdownEventHandler(string reason);

    public delegate void EventChangedEventHandler(EventNotification[] notifications, bool refresh, bool lastRefresh);

    public class Category
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class Attribute
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class BrowseElement
    {
        public string Name { get; set; }
        public string QualifiedName { get; set; }
    }

    public class StatusInfo
    {
        public ServerState ServerState { get; set; }
    }

    public class EnabledStateResult
    {
        public string QualifiedName { get; set; }
        public ResultID ResultID { get; set; }
        public bool Enabled { get; set; }
    }

    public class EventAcknowledgement
    {
        public string SourceName { get; set; }
        public string ConditionName { get; set; }
        public DateTime ActiveTime { get; set; }
        public int Cookie { get; set; }
    }

    public class SubscriptionState
    {
    }

    public class SubscriptionFilters
    {
        public int EventTypes { get; set; }
    }

    /// <summary>One event as a subscription delivers it; Attributes are in the order the subscription selected them.</summary>
    public class EventNotification
    {
        public EventNotification()
        {
            Attributes = new List<object>();
        }

        public EventType EventType { get; set; }
        public int EventCategory { get; set; }
        public string SourceID { get; set; }
        public string Message { get; set; }
        public string ActorID { get; set; }
        public DateTime Time { get; set; }
        public DateTime ActiveTime { get; set; }
        public int Cookie { get; set; }
        public int NewState { get; set; }
        public List<object> Attributes { get; private set; }
    }

    public interface ISubscription : IDisposable
    {
        event EventChangedEventHandler EventChanged;
        void SetFilters(SubscriptionFilters filters);
        void SelectReturnedAttributes(int eventCategory, int[] attributeIDs);
        void Refresh();
    }

    /// <summary>The calls an alarms-and-events server answers.</summary>
    public interface IServer : Opc.IServer
    {
        event ServerShutdownEventHandler ServerShutdown;
        StatusInfo GetStatus();
        void Logon(string userName, string password);
        void Logoff();
        void SetLocale(string locale);
        Category[] QueryEventCategories(EventType eventTypes);
        Attribute[] QueryEventAttributes(int eventCategory);
        ISubscription CreateSubscription(SubscriptionState state);
        BrowseElement[] Browse(string areaID, BrowseType browseType, string browseFilter);
        EnabledStateResult[] GetEnableStateBySource(string[] sources);
        ResultID[] EnableConditionBySource(string[] sources);
        ResultID[] DisableConditionBySource(string[] sources);
        ResultID[] AcknowledgeCondition(string acknowledgerID, string comment, EventAcknowledgement[] conditions);
    }

    public class Server : IDisposable
    {
        private readonly Factory _factory;
        private readonly URL _url;
        private IServer _server;

        public Server(Factory factory, URL url)
        {
            _factory = factory;
            _url = url;
        }

        public string Name
        {
            get { return _url.ToString(); }
        }

        public bool IsConnected
        {
            get { return _server != null; }
        }

        public void Connect()
        {
            Opc.IServer server = _factory != null ? _factory.CreateInstance(_url, new ConnectData()) : null;
            var com = server as OpcCom.Ae.Server;
            _server = com != null ? com.EventServer : server as IServer;
            if (_server == null)
            {
                throw new ConnectFailedException("No alarms and events server at " + Name);
            }
        }

        public void Disconnect()
        {
            Connected.Dispose();
            _server = null;
        }

        public void Dispose()
        {
            if (_server != null)
            {
                Disconnect();
            }
        }

        public event ServerShutdownEventHandler ServerShutdown
        {
            add { Connected.ServerShutdown += value; }
            remove { Connected.ServerShutdown -= value; }
        }

        public StatusInfo GetStatus() => Connected.GetStatus();
        public void Logon(string userName, string password) => Connected.Logon(userName, password);
        public void Logoff() => Connected.Logoff();
        public void SetLocale(string locale) => Connected.SetLocale(locale);
        public Category[] QueryEventCategories(EventType eventTypes) => Connected.QueryEventCategories(eventTypes);
        public Attribute[] QueryEventAttributes(int eventCategory) => Connected.QueryEventAttributes(eventCategory);
        public ISubscription CreateSubscription(SubscriptionState state) => Connected.CreateSubscription(state);
        public BrowseElement[] Browse(string areaID, BrowseType browseType, string browseFilter) => Connected.Browse(areaID, browseType, browseFilter);
        public EnabledStateResult[] GetEnableStateBySource(string[] sources) => Connected.GetEnableStateBySource(sources);
        public ResultID[] EnableConditionBySource(string[] sources) => Connected.EnableConditionBySource(sources);
        public ResultID[] DisableConditionBySource(string[] sources) => Connected.DisableConditionBySource(sources);
        public ResultID[] AcknowledgeCondition(string acknowledgerID, string comment, EventAcknowledgement[] conditions) => Connected.AcknowledgeCondition(acknowledgerID, comment, conditions);

        private IServer Connected
        {
            get
            {
                if (_server == null)
                {
                    throw new NotConnectedException();
                }
                return _server;
            }
        }
    }
}

namespace OpcCom.Ae
{
    /// <summary>Wraps the events server object a system hands back: the system's in-memory events server.</summary>
    public class Server : Opc.IServer
    {
        /// <summary>
        /// Unlike the library's wrapper, which makes its calls on the COM object, this stub only
        /// asks that object which system it stands for and hands every later call to that system's
        /// in-memory events server; the status code GetSystem returns is not checked.
        /// </summary>
        public Server(Opc.URL url, object server)
        {
            string systemsXml, system;
            int serverType;
            ((OpcRcw.Ae.IOPCEventServer)server).GetSystem(out systemsXml, out system, out serverType);
            EventServer = OpcCom.Ae.EventServer.For(systemsXml, system);
        }

        public Opc.Ae.IServer EventServer { get; private set; }

        public void Dispose()
        {
        }
    }
}
