// Stand-in for a system's OPC alarms-and-events server, in memory in the client's process: what
// OpcCom.Ae.Server hands calls to. Its conditions are the rows of the system's alarm objects in
// the alarm database stand-in (stubs/AlarmOdbc, reached through its ODBC driver with the same
// Server and SystemsXml as 011's own connection string). It reads them at start and again each
// second, and raises a condition event to its subscriptions for each alarm whose state changed,
// whoever changed it; enable and disable by source change the alarm's state bits in the database
// and raise the event at once. Users log on with the database's users.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using Opc;
using Opc.Ae;

namespace OpcCom.Ae
{
    public class EventServer : Opc.Ae.IServer
    {
        private const int AlarmCategory = 1;
        private const short UnacknowledgedBit = 0x100;
        private const short DisabledBit = 0x200;
        private const int PollInterval = 1000;

        private static readonly Dictionary<string, EventServer> Servers = new Dictionary<string, EventServer>(StringComparer.OrdinalIgnoreCase);

        // The attributes of an alarm condition, as 011 selects them by name.
        private static readonly string[] AttributeNames =
        {
            "Id", "ReceiptTime", "AlarmLastUpdateTime", "StateNumeric", "CurrentStateDesc", "OldStateDesc", "AckTime", "OffTime",
            "DeltaTime", "Value", "Setpoint", "DisplayTime", "TypeNum", "Description", "UserLocation", "Quality",
        };

        private const string SelectAlarms =
            "SELECT CIAlarmObject.Id, CIAlarmObject.AlarmSource, CIAlarmObject.AlarmLastUpdateTime, CIAlarmObject.StateNumeric, " +
            "CIMultiStateDigAlarm.CurrentStateDesc, CIMultiStateDigAlarm.OldStateDesc, CIAlarmObject.AckTime, CIAlarmObject.OffTime, " +
            "CIAlarmObject.DeltaTime, CIAnalogAlarm.Value, CIAnalogAlarm.SetPoint, CIAlarmObject.DisplayTime, CIAlarmObject.TypeNum, " +
            "CIAlarmObject.Description, CIAlarmObject.OnTime, CIAlarmObject.Quality " +
            "FROM (CIAlarmObject LEFT OUTER JOIN CIAnalogAlarm ON CIAnalogAlarm.Id = CIAlarmObject.Id) " +
            "LEFT OUTER JOIN CIMultiStateDigAlarm ON CIMultiStateDigAlarm.Id = CIAlarmObject.Id";

        private const string UpdateState =
            "UPDATE CIAlarmObject SET StateNumeric = ?, AlarmLastUpdateTime = ? WHERE Id = ?";

        private readonly string _connectionString;
        private readonly object _lock = new object();
        private readonly Dictionary<int, DataRow> _alarms = new Dictionary<int, DataRow>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Timer _poll;
        private string _user;

        private EventServer(string connectionString)
        {
            _connectionString = connectionString;
            Load();
            _poll = new Timer(state => Poll(), null, PollInterval, PollInterval);
        }

        /// <summary>The events server of a system named in a systems.xml, one per process.</summary>
        public static EventServer For(string systemsXml, string system)
        {
            lock (Servers)
            {
                string key = systemsXml + "|" + system;
                EventServer server;
                if (!Servers.TryGetValue(key, out server))
                {
                    server = new EventServer("DRIVER={Torleren Alarm Driver};Server=" + system + ";SystemsXml=" + systemsXml + ";");
                    Servers.Add(key, server);
                }
                return server;
            }
        }

        public event ServerShutdownEventHandler ServerShutdown;

        /// <summary>
        /// This is a fixed running state, whatever the alarm database is doing, where an OPC
        /// alarms-and-events server reports its own current state.
        /// </summary>
        public StatusInfo GetStatus()
        {
            return new StatusInfo { ServerState = ServerState.running };
        }

        /// <summary>A user whom the database's users do not hold with this password is refused.</summary>
        public void Logon(string userName, string password)
        {
            try
            {
                using (var connection = new OdbcConnection(_connectionString))
                using (var command = new OdbcCommand("SELECT COUNT(*) FROM USERS WHERE UPPER(NAME) = UPPER(?) AND PASSWORD = ?", connection))
                {
                    command.Parameters.AddWithValue("name", userName);
                    command.Parameters.AddWithValue("password", password);
                    connection.Open();
                    if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                        throw new ResultIDException(ResultID.E_FAIL, "login failed for user '" + userName + "'");
                }
                _user = userName;
            }
            catch (OdbcException e)
            {
                throw new ResultIDException(ResultID.E_FAIL, e.Message);
            }
        }

        public void Logoff()
        {
            _user = null;
        }

        public void SetLocale(string locale)
        {
        }

        public Category[] QueryEventCategories(EventType eventTypes)
        {
            return (eventTypes & EventType.Condition) != 0
                ? new[] { new Category { ID = AlarmCategory, Name = "Alarm" } }
                : new Category[0];
        }

        public Opc.Ae.Attribute[] QueryEventAttributes(int eventCategory)
        {
            if (eventCategory != AlarmCategory)
            {
                throw new ResultIDException(ResultID.E_FAIL, "No event category " + eventCategory);
            }
            return AttributeNames.Select((name, index) => new Opc.Ae.Attribute { ID = index + 1, Name = name }).ToArray();
        }

        public ISubscription CreateSubscription(SubscriptionState state)
        {
            var subscription = new Subscription(this);
            lock (_lock)
            {
                _subscriptions.Add(subscription);
            }
            return subscription;
        }

        /// <summary>The alarm sources whose name matches the filter (* for any characters).</summary>
        public BrowseElement[] Browse(string areaID, BrowseType browseType, string browseFilter)
        {
            // The stub has no area tree: areaID is ignored, every source sits at the root, and a
            // browse for areas always comes back empty, whereas a server with areas would list
            // them here.
            var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(browseFilter ?? "*").Replace("\\*", ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            lock (_lock)
            {
                return browseType != BrowseType.Source ? new BrowseElement[0] : _alarms.Values
                    .Select(row => (string)row["AlarmSource"])
                    .Where(source => pattern.IsMatch(source))
                    .Select(source => new BrowseElement { Name = source, QualifiedName = source })
                    .ToArray();
            }
        }

        public EnabledStateResult[] GetEnableStateBySource(string[] sources)
        {
            lock (_lock)
            {
                return sources.Select(source =>
                {
                    DataRow alarm = Find(source);
                    return new EnabledStateResult
                    {
                        QualifiedName = source,
                        ResultID = alarm != null ? ResultID.S_OK : ResultID.E_FAIL,
                        Enabled = alarm != null && (State(alarm) & DisabledBit) == 0,
                    };
                }).ToArray();
            }
        }

        public ResultID[] EnableConditionBySource(string[] sources)
        {
            return sources.Select(source => SetState(source, state => (short)(state & ~DisabledBit))).ToArray();
        }

        public ResultID[] DisableConditionBySource(string[] sources)
        {
            return sources.Select(source => SetState(source, state => (short)(state | DisabledBit))).ToArray();
        }

        /// <summary>Acknowledges each source's unacknowledged alarm.</summary>
        public ResultID[] AcknowledgeCondition(string acknowledgerID, string comment, EventAcknowledgement[] conditions)
        {
            // The stub matches a condition by source name alone, and it neither checks nor stores
            // the acknowledger, the comment, the active time or the cookie. An alarm that is
            // already acknowledged also answers S_OK, because its state does not change. An OPC
            // alarms-and-events server answers OPC_S_ALREADYACKED in that case.
            return conditions.Select(condition => SetState(condition.SourceName, state => (short)(state & ~UnacknowledgedBit))).ToArray();
        }

        public void Dispose()
        {
        }

        private static short State(DataRow alarm)
        {
            return alarm.IsNull("StateNumeric") ? (short)0 : Convert.ToInt16(alarm["StateNumeric"]);
        }

        private DataRow Find(string source)
        {
            return _alarms.Values.FirstOrDefault(row => string.Equals((string)row["AlarmSource"], source, StringComparison.OrdinalIgnoreCase));
        }

        private ResultID SetState(string source, Func<short, short> change)
        {
            lock (_lock)
            {
                DataRow alarm = Find(source);
                if (alarm == null)
                {
                    return ResultID.E_FAIL;
                }
                short state = change(State(alarm));
                if (state != State(alarm))
                {
                    using (var connection = new OdbcConnection(_connectionString))
                    using (var command = new OdbcCommand(UpdateState, connection))
                    {
                        connection.Open();
                        command.Parameters.AddWithValue("state", state);
                        command.Parameters.AddWithValue("time", DateTime.UtcNow);
                        command.Parameters.AddWithValue("id", alarm["Id"]);
                        command.ExecuteNonQuery();
                    }
                    Poll();
                }
                return ResultID.S_OK;
            }
        }

        private DataTable Read()
        {
            var table = new DataTable();
            using (var connection = new OdbcConnection(_connectionString))
            using (var adapter = new OdbcDataAdapter(SelectAlarms, connection))
            {
                adapter.Fill(table);
            }
            return table;
        }

        private void Load()
        {
            foreach (DataRow row in Read().Rows)
            {
                _alarms[Convert.ToInt32(row["Id"])] = row;
            }
        }

        /// <summary>Reads the alarms again and raises an event for each one whose state or update time changed.</summary>
        private void Poll()
        {
            lock (_lock)
            {
                var changed = new List<DataRow>();
                try
                {
                    foreach (DataRow row in Read().Rows)
                    {
                        int id = Convert.ToInt32(row["Id"]);
                        DataRow old;
                        if (!_alarms.TryGetValue(id, out old) || State(old) != State(row) || !Equals(old["AlarmLastUpdateTime"], row["AlarmLastUpdateTime"]))
                        {
                            changed.Add(row);
                        }
                        _alarms[id] = row;
                    }
                }
                catch (OdbcException)
                {
                    return;
                }
                if (changed.Count > 0)
                {
                    Raise(changed, false, false);
                }
            }
        }

        private void Raise(IList<DataRow> alarms, bool refresh, bool lastRefresh, Subscription only = null)
        {
            List<Subscription> subscriptions;
            lock (_lock)
            {
                subscriptions = only != null ? new List<Subscription> { only } : _subscriptions.ToList();
            }
            foreach (var subscription in subscriptions)
            {
                subscription.Deliver(alarms.Select(alarm => Notification(alarm, subscription)).ToArray(), refresh, lastRefresh);
            }
        }

        private EventNotification Notification(DataRow alarm, Subscription subscription)
        {
            short state = State(alarm);
            // ActorID is whichever user last logged on to this server, not the one who changed the
            // alarm. Time is the local time the notification was built, not the time of the
            // change.
            var notification = new EventNotification
            {
                EventType = EventType.Condition,
                EventCategory = AlarmCategory,
                SourceID = (string)alarm["AlarmSource"],
                Message = alarm["Description"] as string,
                ActorID = _user,
                Time = DateTime.Now,
                ActiveTime = alarm.IsNull("OnTime") ? DateTime.MinValue : Convert.ToDateTime(alarm["OnTime"]),
                Cookie = Convert.ToInt32(alarm["Id"]),
                NewState = ((state & DisabledBit) == 0 ? 1 : 0) | ((state & 0x0f) != 0 ? 2 : 0) | ((state & UnacknowledgedBit) == 0 ? 4 : 0),
            };
            foreach (int id in subscription.Selected(AlarmCategory))
            {
                notification.Attributes.Add(Attribute(alarm, AttributeNames[id - 1]));
            }
            return notification;
        }

        private static object Attribute(DataRow alarm, string name)
        {
            switch (name)
            {
                case "Id": return Convert.ToInt32(alarm["Id"]);
                case "ReceiptTime": return DateTime.UtcNow;
                case "StateNumeric": return State(alarm);
                case "TypeNum": return alarm.IsNull("TypeNum") ? (object)DBNull.Value : Convert.ToInt16(alarm["TypeNum"]);
                case "DeltaTime": return alarm.IsNull("DeltaTime") ? (object)DBNull.Value : Convert.ToInt32(alarm["DeltaTime"]);
                case "Value":
                case "Setpoint":
                    string column = name == "Value" ? "Value" : "SetPoint";
                    return alarm.IsNull(column) ? (object)DBNull.Value : Convert.ToSingle(alarm[column]);
                case "Quality": return alarm.IsNull("Quality") ? (object)DBNull.Value : Convert.ToUInt32(alarm["Quality"]);
                case "UserLocation": return DBNull.Value;
                default: return alarm[name];
            }
        }

        /// <summary>A client's subscription: the attributes it selected and its event handlers.</summary>
        private class Subscription : ISubscription
        {
            private readonly EventServer _server;
            private readonly Dictionary<int, int[]> _selected = new Dictionary<int, int[]>();

            public Subscription(EventServer server)
            {
                _server = server;
            }

            public event EventChangedEventHandler EventChanged;

            /// <summary>
            /// The filters are ignored, so every subscription gets every alarm event. An OPC
            /// alarms-and-events server delivers only the events that pass the subscription's
            /// filter.
            /// </summary>
            public void SetFilters(SubscriptionFilters filters)
            {
            }

            public void SelectReturnedAttributes(int eventCategory, int[] attributeIDs)
            {
                _selected[eventCategory] = attributeIDs;
            }

            public IEnumerable<int> Selected(int eventCategory)
            {
                int[] ids;
                return _selected.TryGetValue(eventCategory, out ids) ? ids : new int[0];
            }

            /// <summary>Sends every alarm, as one refresh batch.</summary>
            public void Refresh()
            {
                // An OPC alarms-and-events refresh sends only conditions that are active or not
                // yet acknowledged. This stub sends every alarm row it holds, in one batch marked
                // both refresh and last refresh. When there are no rows, Deliver sends nothing at
                // all.
                List<DataRow> alarms;
                lock (_server._lock)
                {
                    alarms = _server._alarms.Values.ToList();
                }
                _server.Raise(alarms, true, true, this);
            }

            public void Deliver(EventNotification[] notifications, bool refresh, bool lastRefresh)
            {
                var handler = EventChanged;
                if (handler != null && notifications.Length > 0)
                {
                    handler(notifications, refresh, lastRefresh);
                }
            }

            public void Dispose()
            {
                lock (_server._lock)
                {
                    _server._subscriptions.Remove(this);
                }
            }
        }
    }
}
