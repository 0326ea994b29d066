// Example host of the alarm client (013/012/011): it does the graphics host's part and no more. It
// reads the model's configuration from the first file (lines "systems <systems.xml>", "cluster
// <name>", "server <cluster> <name> <priority>", "rowlimit <n>", "locale <id>"), starts the model
// over the connection manager, then makes the calls of the second file, one a line, printing what
// each returns:
//
//   login <user> <password> | guest      a session for the user, logged in
//   logout
//   connect | disconnect                  the session's clusters
//   status                                each cluster's connection and active server
//   filter <type> <row filter>            parse a filter of a type (FilterType name)
//   view <display|browse|query> <type> <row filter>[|<fields>|<order keys>]
//                                         a view of the session for a filter, refreshed and printed
//   rows                                  the last view's rows again
//   page <first|next|previous|last>       a browse view's page
//   query <tag> <begin> <end>             a query view of a tag's events in a time range (UTC), and its rows
//   ack|enable|disable <type> <row filter> a command on the alarms of a filter
//   comment <record id> <text> | delete <summary id> | event <tag> <message>
//   archive <object> | mount <object> <path> | dismount <object>
//   count <type> <row filter>             records and highest unacknowledged priority, then each change
//   queue [<type> <row filter>]           the event queue (made on first use): the rows it returns
//   tag <record number> | recno <tag> | events <tag> <begin> <end>
//   wait <seconds>
//
// and the runtime's alarm functions (003) through the legacy adaptor (010) over the same model:
//
//   adaptor <user> <password>             start the adaptor and log the user in
//   afilter <display type> <row filter>   a filter handle (AlarmDisplayType name)
//   aview <filter> <display|browse|query> a view handle of the filter, refreshed
//   arows <view> | amove <view> <row>     the view's rows, or the row moved to
//   apage <view> <first|next|previous|last>
//   aupdate <filter> <view> <display type> <row filter>
//   adelete <view> <filter>
//   aack|aenable|adisable rows <view> <row> <count> | category|priority <n> | record <n>   (aack also: tag <tag>)
//   adeleterows <view> <row> <count> | acomment <view> <row> <text> | aevent <tag> <message>
//   aarchive | amount <path> | adismount
//   asession <view> <filter> <part>...   an edit session on the view's filter (its handle), built in parts and committed
//   anamed <name>                         a named filter made, found and destroyed
//   acount <display type> <row filter>    a count by handle, read
//   acredential <user> <password>         the session's credential
//   astatus | alogout
//
//   AlarmClient.exe <model file> <call file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Connection.Manager;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace Torleren.Examples.AlarmClient
{
    /// <summary>
    /// Hosts the alarm model from the command line: Main starts the model, feeds each line of the
    /// call file to Call, and releases the model at the end. Every call shares the static fields
    /// below, so a call depends on the ones before it. For example, "rows" needs an earlier "view",
    /// and most session calls need an earlier "login" or "guest".
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Assigned once, after the start task has run, and read by every call and by the Cluster
        /// property.
        /// </summary>
        private static IAlarmModel _model;
        /// <summary>
        /// Replaced by each login or guest call. Calls that use it before any login throw, and
        /// Main's loop prints that as an error line.
        /// </summary>
        private static IUserConnectionSessionProxy _session;
        /// <summary>
        /// The locale for logins and the adaptor's login. A "locale" line in the model file
        /// overwrites it before any call runs.
        /// </summary>
        private static int _locale = 1033;
        /// <summary>
        /// The one current view that "rows" and "page" act on. The "view" and "query" calls release
        /// the previous view before they assign a new one.
        /// </summary>
        private static IAlarmView _view;
        /// <summary>
        /// Made by the first "queue" call from that call's filter. Later "queue" calls reuse it and
        /// ignore their filter words.
        /// </summary>
        private static IEventQueue _queue;
        /// <summary>
        /// Counter passed as the code of each adaptor command. It is incremented just before use,
        /// so the first command gets 1. Being a short in an unchecked context, it wraps from 32767
        /// to -32768.
        /// </summary>
        private static short _code;

        /// <summary>
        /// Returns 2 when the two file arguments are missing and 0 after the call file has been
        /// run. A failed start or a failed call does not change the exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("AlarmClient.exe <model file> <call file>");
                return 2;
            }

            // The host's log (Logs/AlarmClient.log beside the program).
            Logger.Start(new LogOptions { Priority = 100 });
            // The configuration must be complete before the model is initialized, because the
            // start task takes it as it stands.
            var configuration = ReadConfiguration(args[0]);
            // The model gets its own task queue. EnqueueAndWait blocks until the start task has
            // finished, whether it succeeded or failed.
            ITask start = AlarmModel.InitializeAlarmModel(configuration, ConnectionManager.Instance, TaskManager.Default.CreateQueue("AlarmModel"));
            start.EnqueueAndWait();
            // A start failure is only printed. The calls below still run against
            // AlarmModel.Instance.
            Console.WriteLine("start: {0}", start.Exception == null ? "ok" : start.Exception.Message);
            _model = AlarmModel.Instance;

            // Lines are trimmed, and empty lines or lines starting with "#" are skipped, so the
            // call file may hold comments and blank lines.
            foreach (string line in File.ReadAllLines(args[1]).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                Console.WriteLine("> " + line);
                // Splits only at the first space. For example, "view browse T a = 1" gives the
                // name "view" and the rest "browse T a = 1".
                string[] words = line.Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1] : string.Empty;
                try
                {
                    // Catching per line keeps one failing call, such as a bad number or enum name,
                    // from stopping the lines after it.
                    Call(words[0], rest);
                }
                catch (Exception e)
                {
                    Console.WriteLine("  error: " + e.Message);
                }
            }
            // Releases the model and waits for it, after the last call has run.
            _model.Release().EnqueueAndWait();
            return 0;
        }

        /// <summary>
        /// Builds the model configuration from keyword lines. Keywords it does not know are
        /// ignored, and a later line of the same keyword overrides an earlier one.
        /// </summary>
        private static IAlarmModelConfiguration ReadConfiguration(string path)
        {
            // These defaults hold unless a "rowlimit" or "locale" line replaces them.
            var configuration = new AlarmModelConfiguration { QueryRowLimit = 100, DefaultLocaleId = _locale };
            // A relative "systems" path is resolved against the folder of the model file, not
            // against the working directory.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // Words are split on single spaces, so two spaces in a row produce an empty word and
            // shift the arguments.
            foreach (string[] words in File.ReadAllLines(path).Select(l => l.Trim().Split(' ')).Where(w => w[0].Length > 0 && !w[0].StartsWith("#")))
            {
                switch (words[0])
                {
                    case "systems":
                        configuration.SystemXmlPath = Path.Combine(folder, words[1]);
                        break;
                    case "cluster":
                        // Every configured cluster is made active.
                        configuration.AddCluster(words[1]).IsActive = true;
                        break;
                    case "server":
                        // Looks up the cluster added by an earlier "cluster" line, so a server
                        // line must follow its cluster line. The fourth word is parsed as the
                        // priority.
                        configuration.FindCluster(words[1]).AddServer(words[2], int.Parse(words[3]), 1000, 1000, 10000, true);
                        break;
                    case "rowlimit":
                        configuration.QueryRowLimit = int.Parse(words[1]);
                        break;
                    case "locale":
                        // Sets both the configuration's default and _locale, so later logins use
                        // the same locale.
                        configuration.DefaultLocaleId = _locale = int.Parse(words[1]);
                        break;
                }
            }
            return configuration;
        }

        /// <summary>
        /// Runs one call by name. Here words are split with empty entries removed. Where a call
        /// needs free text, it takes it from rest after the leading words.
        /// </summary>
        private static void Call(string name, string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (name)
            {
                case "login":
                case "guest":
                    // "guest" takes no words. "login" needs two words, and a missing password
                    // throws an index error.
                    IDBCredential credential = name == "guest" ? (IDBCredential)new GuestDBCredential() : new PlainTextDBCredential(words[0], words[1]);
                    // Each login makes a new session in place of the one held before.
                    _session = _model.CreateUserSession(credential);
                    var login = _session.LogIn(_locale);
                    login.EnqueueAndWait();
                    Console.WriteLine("  logged in: {0}", Describe(login));
                    break;
                case "logout":
                    var logout = _session.LogOut();
                    logout.EnqueueAndWait();
                    Console.WriteLine("  logged out: {0}", Describe(logout));
                    break;
                case "connect":
                case "disconnect":
                    // Connects or disconnects the session's clusters, passing null to Connect or
                    // Disconnect.
                    ITask connect = name == "connect" ? _session.Connect(null) : _session.Disconnect(null);
                    connect.EnqueueAndWait();
                    Console.WriteLine("  {0}: {1}", name, Describe(connect));
                    break;
                case "status":
                    // Lists every configured cluster. It prints "no status" when the session's
                    // status is not an IConnectionStatusProxy or has no entry for the cluster.
                    foreach (var cluster in _model.Configuration.Clusters)
                    {
                        var status = _session.ConnectionStatus as IConnectionStatusProxy;
                        var redundancy = status == null ? null : status.FindRedundancyConnectorStatus(cluster.ClusterName);
                        Console.WriteLine("  {0}: {1}, active server {2}", cluster.ClusterName,
                            redundancy == null ? "no status" : redundancy.State.ToString(),
                            redundancy == null || redundancy.ActiveServer == null ? "none" : redundancy.ActiveServer.Name + " " + redundancy.ActiveServer.State);
                    }
                    break;
                case "filter":
                    // The filter type name is matched case-sensitively, unlike the view type
                    // below.
                    var filterType = (FilterType)Enum.Parse(typeof(FilterType), words[0]);
                    // The row filter is the text after the type. For example, rest "T a = 1" gives
                    // "a = 1".
                    string text = rest.Substring(words[0].Length).Trim();
                    var filter = _model.CreateFilter(filterType, text);
                    // A null filter from CreateFilter prints "not parsed". The static
                    // ParseRowFilters is then tried on the same text.
                    Console.WriteLine("  {0}", filter == null ? "not parsed" : "parsed: " + filter.ParsedRowFilter);
                    string parsed;
                    Console.WriteLine("  parse: {0} {1}", AlarmFilter.ParseRowFilters(text, out parsed), parsed);
                    break;
                case "view":
                    // Parsed ignoring case, so "display", "browse" and "query" all match.
                    var viewType = (AlarmViewType)Enum.Parse(typeof(AlarmViewType), words[0], true);
                    string[] parts = rest.Substring(words[0].Length).Trim().Split(new[] { ' ' }, 2);
                    // For example, "T a|b|c" gives the filter text "a", the fields "b" and the
                    // order keys "c". A missing part is passed as null.
                    string[] filterParts = (parts.Length > 1 ? parts[1] : string.Empty).Split('|');
                    var viewFilter = _model.CreateFilter((FilterType)Enum.Parse(typeof(FilterType), parts[0]), filterParts[0],
                        filterParts.Length > 1 ? filterParts[1] : null, filterParts.Length > 2 ? filterParts[2] : null, null);
                    if (_view != null)
                        _view.Release().EnqueueAndWait();
                    _view = _model.CreateView(viewFilter, viewType, _session);
                    var display = _view as IDisplayView;
                    // Only a display view gets a row count of 20. Browse and query views keep
                    // theirs.
                    if (display != null)
                        display.RowCount = 20;
                    var refresh = _view.Refresh();
                    refresh.EnqueueAndWait();
                    // The rows printed are those present two seconds after the refresh task has
                    // completed.
                    Thread.Sleep(2000);
                    PrintRows();
                    break;
                case "rows":
                    PrintRows();
                    break;
                case "page":
                    // The cast throws when the current view is not a browse view, and Main prints
                    // that as an error.
                    var browse = (IBrowseResults)_view;
                    // Any word other than first, next or previous loads the last page.
                    ITask pageTask = words[0] == "first" ? browse.LoadFirstPage() : words[0] == "next" ? browse.LoadNextPage()
                        : words[0] == "previous" ? browse.LoadPreviousPage() : browse.LoadLastPage();
                    pageTask.EnqueueAndWait();
                    Thread.Sleep(1000);
                    Console.WriteLine("  page {0} of {1}, {2} records", browse.PageIndex, browse.TotalPages, browse.TotalNumberOfRecords);
                    PrintRows();
                    break;
                case "query":
                    if (_view != null)
                        _view.Release().EnqueueAndWait();
                    // Always makes a new query view over an event filter with no row filter,
                    // releasing the current view first.
                    _view = _model.CreateView(_model.CreateFilter(FilterType.SOE, null), AlarmViewType.Query, _session);
                    var boundaries = new QueryBoundaries { TagName = words[0], Cluster = Cluster, Begin = DateTime.Parse(words[1]), End = DateTime.Parse(words[2]) };
                    ((IAlarmQueryBoundaries)_view).SetBoundaries(boundaries).EnqueueAndWait();
                    _view.Refresh().EnqueueAndWait();
                    Thread.Sleep(2000);
                    PrintRows();
                    break;
                case "ack":
                case "enable":
                case "disable":
                    var command = _model.CreateCommand(_session);
                    // The target filter is built from the type and the text after it, in the same
                    // way as for "filter".
                    var target = _model.CreateFilter((FilterType)Enum.Parse(typeof(FilterType), words[0]), rest.Substring(words[0].Length).Trim());
                    // Only "ack", "enable" and "disable" reach this line, so any name other than
                    // the first two disables.
                    var commandTask = name == "ack" ? command.Acknowledge(target) : name == "enable" ? command.Enable(target) : command.Disable(target);
                    commandTask.EnqueueAndWait();
                    Console.WriteLine("  {0}: {1}", name, Describe(commandTask));
                    break;
                case "comment":
                case "delete":
                case "event":
                    var recordCommand = _model.CreateCommand(_session);
                    // Comment, delete and event run against an event filter with no row filter.
                    var all = _model.CreateFilter(FilterType.SOE, null);
                    // The text is null when only one word was given. With one word, "comment"
                    // passes a null comment and "event" a null message.
                    string text2 = words.Length > 1 ? rest.Substring(words[0].Length).Trim() : null;
                    var recordTask = name == "comment" ? recordCommand.AddComment(all, words[0], text2)
                        : name == "delete" ? recordCommand.Delete(all, long.Parse(words[0]))
                        : recordCommand.AddEvent(all, DateTimeOffset.UtcNow, text2, words[0]);
                    recordTask.EnqueueAndWait();
                    Console.WriteLine("  {0}: {1}", name, Describe(recordTask));
                    break;
                case "archive":
                case "mount":
                case "dismount":
                    var archive = _model.CreateArchiveCommand(_session);
                    // "mount" needs both an object and a path, while the other two take just the
                    // object.
                    var archiveTask = name == "archive" ? archive.Archive(words[0]) : name == "mount" ? archive.Mount(words[0], words[1]) : archive.Dismount(words[0]);
                    archiveTask.EnqueueAndWait();
                    Console.WriteLine("  {0}: {1}", name, Describe(archiveTask));
                    break;
                case "count":
                    var countFilter = _model.CreateFilter((FilterType)Enum.Parse(typeof(FilterType), words[0]), rest.Substring(words[0].Length).Trim());
                    // Prop1 of the finished task is the count object used below.
                    var create = _session.CreateDataCount(countFilter);
                    create.EnqueueAndWait();
                    // The handler is registered before Initialize, so changes raised from
                    // initialization onward are printed.
                    create.Prop1.CountChanged.Register(null, args => Console.WriteLine("  count {0} (was {1}), highest unacknowledged priority {2}, {3}",
                        args.NewCount, args.OldCount, args.UnackHighestPriority, args.State));
                    create.Prop1.Initialize(countFilter).EnqueueAndWait();
                    Thread.Sleep(1000);
                    break;
                case "queue":
                    if (_queue == null)
                        _queue = _model.CreateEventQueue(_model.CreateFilter((FilterType)Enum.Parse(typeof(FilterType), words[0]), rest.Substring(words[0].Length).Trim()), _session);
                    // Reads until Read returns null, printing the rows the queue holds at that
                    // moment.
                    for (IAlarmRow row = _queue.Read(); row != null; row = _queue.Read())
                        Console.WriteLine("  {0} {1} {2}{3}", row.RecNo, row.Tag, row.State, row.Active ? " active" : "");
                    break;
                case "tag":
                    // Uses the first configured cluster.
                    var byRecord = _session.GetTagByRecordNumber(int.Parse(words[0]), Cluster);
                    byRecord.EnqueueAndWait();
                    Console.WriteLine("  {0}", byRecord.Prop1 == null ? "none" : byRecord.Prop1.Tag);
                    break;
                case "recno":
                    var byTag = _session.GetRecordNumberByTag(words[0], Cluster);
                    byTag.EnqueueAndWait();
                    Console.WriteLine("  {0}", byTag.Prop1);
                    break;
                case "events":
                    var events = _session.GetEvents(Cluster, words[0], DateTime.Parse(words[1]), DateTime.Parse(words[2]));
                    events.EnqueueAndWait();
                    // A null result prints nothing. DBNull columns are left out of each joined
                    // row.
                    foreach (var row in events.Prop1 ?? Enumerable.Empty<System.Data.DataRow>())
                        Console.WriteLine("  " + string.Join(" | ", row.ItemArray.Where(value => !(value is DBNull))));
                    break;
                case "adaptor":
                    // The adaptor runs on its own task queue over the same model.
                    LegacyAdaptor.Initialize(_model, TaskManager.Default.CreateQueue("Adaptor"));
                    // Prints each completed command's handle and result. These lines can appear
                    // during the sleeps of later calls.
                    LegacyAdaptor.Instance.CommandCompleted.Register(null, args => Console.WriteLine("  command {0}: {1}", args.CommandHandle, args.Result));
                    LegacyAdaptor.Instance.LoginUser(new PlainTextDBCredential(words[0], words[1]), _locale).EnqueueAndWait();
                    // Connects the first configured cluster and then pauses three seconds.
                    LegacyAdaptor.Instance.Connect(Cluster);
                    Thread.Sleep(3000);
                    break;
                case "afilter":
                    // The row filter is the text after the display type. The other three filter
                    // parts are passed as null.
                    Console.WriteLine("  filter {0}", LegacyAdaptor.Instance.CreateFilterHnd((AlarmDisplayType)Enum.Parse(typeof(AlarmDisplayType), words[0]),
                        rest.Substring(words[0].Length).Trim(), null, null, null));
                    break;
                case "aview":
                    var adaptorViewType = (AlarmViewType)Enum.Parse(typeof(AlarmViewType), words[1], true);
                    // words[0] is a filter handle from an earlier "afilter" call, and words[1] is
                    // the view type.
                    short view = LegacyAdaptor.Instance.CreateViewHnd(1, adaptorViewType, short.Parse(words[0]));
                    // As with "view", only display views get a row count of 20.
                    if (adaptorViewType == AlarmViewType.Display)
                        LegacyAdaptor.Instance.SetDisplayViewRowCount(view, 20);
                    LegacyAdaptor.Instance.RefreshView(view);
                    Thread.Sleep(2000);
                    Console.WriteLine("  view {0}", view);
                    PrintAdaptorRows(view);
                    break;
                case "arows":
                    PrintAdaptorRows(short.Parse(words[0]));
                    break;
                case "amove":
                    Console.WriteLine("  moved: {0}", LegacyAdaptor.Instance.MoveTo(short.Parse(words[0]), int.Parse(words[1])));
                    // Prints the row the view's cursor now stands on. A null row prints nothing.
                    PrintAdaptorRow(LegacyAdaptor.Instance.GetCurrentRow(short.Parse(words[0])));
                    break;
                case "apage":
                    short paged = short.Parse(words[0]);
                    // Any word other than first, next or previous pages to the last page.
                    short pageResult = words[1] == "first" ? LegacyAdaptor.Instance.PageFirst(paged) : words[1] == "next" ? LegacyAdaptor.Instance.PageNext(paged)
                        : words[1] == "previous" ? LegacyAdaptor.Instance.PagePrevious(paged) : LegacyAdaptor.Instance.PageLast(paged);
                    Thread.Sleep(1000);
                    Console.WriteLine("  page {0} of {1} ({2}), {3} records", LegacyAdaptor.Instance.PageIndex(paged), LegacyAdaptor.Instance.TotalPages(paged),
                        pageResult, LegacyAdaptor.Instance.TotalNumberOfRecords(paged));
                    break;
                case "aupdate":
                    // Skips three words and the three spaces after them. For example, rest "3 4 T
                    // a = 1" gives 1 + 1 + 1 + 3 = 6, and Substring(6) is "a = 1".
                    string updateFilter = rest.Substring(words[0].Length + words[1].Length + words[2].Length + 3).Trim();
                    Console.WriteLine("  updated: {0}", LegacyAdaptor.Instance.UpdateFilterAndView(short.Parse(words[0]), short.Parse(words[1]),
                        (AlarmDisplayType)Enum.Parse(typeof(AlarmDisplayType), words[2]), updateFilter, null, null, null));
                    // The view handle is refreshed and printed after the update.
                    LegacyAdaptor.Instance.RefreshView(short.Parse(words[1]));
                    Thread.Sleep(2000);
                    PrintAdaptorRows(short.Parse(words[1]));
                    break;
                case "adelete":
                    Console.WriteLine("  deleted: {0} {1}", LegacyAdaptor.Instance.DeleteViewHnd(short.Parse(words[0])), LegacyAdaptor.Instance.DeleteFilterHnd(short.Parse(words[1])));
                    break;
                case "aack":
                case "aenable":
                case "adisable":
                    // Arguments are evaluated left to right, so _code is incremented before
                    // AdaptorCommand reads it. The printed code and the passed code are therefore
                    // the same.
                    Console.WriteLine("  {0} {1}: {2}", name, ++_code, AdaptorCommand(name, words));
                    Thread.Sleep(3000);
                    break;
                case "adeleterows":
                    // The same left-to-right order applies: the printed _code is the one
                    // DeleteRows receives.
                    Console.WriteLine("  {0} {1}: {2}", name, ++_code, LegacyAdaptor.Instance.DeleteRows(short.Parse(words[0]), int.Parse(words[1]), int.Parse(words[2]), _code));
                    Thread.Sleep(2000);
                    break;
                case "acomment":
                    // Skips the view, the row and their two spaces. For example, rest "2 5 hello
                    // there" gives 1 + 1 + 2 = 4 and the text "hello there".
                    string comment = rest.Substring(words[0].Length + words[1].Length + 2).Trim();
                    Console.WriteLine("  {0} {1}: {2}", name, ++_code, LegacyAdaptor.Instance.AddComment(short.Parse(words[0]), int.Parse(words[1]), comment, _code));
                    Thread.Sleep(2000);
                    break;
                case "aevent":
                    // The time is passed as a UTC file time, and the message is the text after the
                    // tag.
                    Console.WriteLine("  {0} {1}: {2}", name, ++_code, LegacyAdaptor.Instance.AddEvent((ulong)DateTime.UtcNow.ToFileTimeUtc(), rest.Substring(words[0].Length).Trim(), words[0], Cluster, _code));
                    Thread.Sleep(2000);
                    break;
                case "aarchive":
                case "amount":
                case "adismount":
                    // Incremented once before the choice, so each of the three calls and the
                    // printed line share one code.
                    ++_code;
                    bool archived = name == "aarchive" ? LegacyAdaptor.Instance.Archive(_code) : name == "amount" ? LegacyAdaptor.Instance.Mount(words[0], _code) : LegacyAdaptor.Instance.Dismount(_code);
                    Console.WriteLine("  {0} {1}: {2}", name, _code, archived);
                    Thread.Sleep(2000);
                    break;
                case "asession":
                    // words[0] is the view, words[1] the filter and words[2] onward the parts. For
                    // example, "3 4 a b c" declares 3 parts.
                    var created = LegacyAdaptor.Instance.AddFilterSession(short.Parse(words[0]), words.Length - 2, ++_code);
                    Thread.Sleep(500);
                    // The pause lets the session come into being before its builder is read.
                    var builder = LegacyAdaptor.Instance.GetFilterSession(created.Value).Builder;
                    // The first part sets the filter and each later part is added to it. Parts are
                    // split on spaces, so no part can hold a space.
                    builder.SetPartialFilter(words[2]);
                    foreach (string part in words.Skip(3))
                        builder.AddPartialFilter(part);
                    // The commit takes a fresh code, distinct from the one used to create the
                    // session.
                    Console.WriteLine("  session {0}: committed {1}", created.Value, LegacyAdaptor.Instance.CommitFilterEditSession(created.Value, ++_code));
                    Thread.Sleep(1000);
                    // Reports whether the filter handle in words[1] has a row filter after the
                    // commit.
                    Console.WriteLine("  row filter: {0}", LegacyAdaptor.Instance.HasRowFilter(short.Parse(words[1])));
                    break;
                case "anamed":
                    // Creates the named filter, checks that it exists and finds it, then destroys
                    // it and checks again. This shows the name's state before and after.
                    Console.WriteLine("  created {0}, exists {1}, found {2}", LegacyAdaptor.Instance.NamedAlarmFilterCreate(words[0]),
                        LegacyAdaptor.Instance.NamedAlarmFilterExists(words[0]), LegacyAdaptor.Instance.NamedAlarmFilterFind(words[0]) != null);
                    Console.WriteLine("  destroyed {0}, exists {1}", LegacyAdaptor.Instance.NamedAlarmFilterDestroy(words[0], ++_code), LegacyAdaptor.Instance.NamedAlarmFilterExists(words[0]));
                    break;
                case "acount":
                    // Reuses the display type's value as a short. The three extra filter parts are
                    // empty strings, not nulls.
                    int countId = LegacyAdaptor.Instance.AlarmCountCreate((short)(AlarmDisplayType)Enum.Parse(typeof(AlarmDisplayType), words[0]),
                        rest.Substring(words[0].Length).Trim(), "", "", "", 60000, AlarmCountType.Count);
                    Thread.Sleep(2000);
                    bool countReady = false;
                    // Read two seconds after creation. A null result prints -1 records, and
                    // countReady shows whether the count was ready.
                    var results = LegacyAdaptor.Instance.AlarmCountRead(countId, ref countReady);
                    Console.WriteLine("  count {0}: {1} records, ready {2}", countId, results == null ? -1 : results.RecordCount, countReady);
                    break;
                case "acredential":
                    var credentialTask = LegacyAdaptor.Instance.SetCredential(new PlainTextDBCredential(words[0], words[1]));
                    // SetCredential can return null. In that case there is nothing to wait for and
                    // "no change" is printed.
                    if (credentialTask != null)
                        credentialTask.EnqueueAndWait();
                    Console.WriteLine("  credential: {0}", credentialTask == null ? "no change" : Describe(credentialTask));
                    break;
                case "astatus":
                    var clusterStatus = LegacyAdaptor.Instance.FindClusterStatus(Cluster, null);
                    Console.WriteLine("  {0}: {1}", Cluster, clusterStatus == null ? "no status" : clusterStatus.State.ToString());
                    break;
                case "alogout":
                    Console.WriteLine("  logged out: {0}", LegacyAdaptor.Instance.LogoutUser());
                    break;
                case "wait":
                    // The seconds may be fractional, such as "wait 0.5".
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[0])));
                    break;
                default:
                    Console.WriteLine("  unknown call");
                    break;
            }
        }

        /// <summary>
        /// Runs the command named by "aack", "aenable" or "adisable" on the target chosen by
        /// words[0], using the current _code. It returns the adaptor's result.
        /// </summary>
        private static bool AdaptorCommand(string name, string[] words)
        {
            var adaptor = LegacyAdaptor.Instance;
            switch (words[0])
            {
                case "rows":
                    short view = short.Parse(words[1]);
                    int row = int.Parse(words[2]), count = int.Parse(words[3]);
                    return name == "aack" ? adaptor.AcknowledgeRows(view, row, count, _code) : name == "aenable" ? adaptor.EnableRows(view, row, count, _code) : adaptor.DisableRows(view, row, count, _code);
                case "category":
                case "priority":
                    // A category or priority command takes a single value, wrapped in a
                    // one-element list.
                    var list = new List<int> { int.Parse(words[1]) };
                    if (words[0] == "category")
                        return name == "aack" ? adaptor.AcknowledgeCategory(Cluster, list, _code) : name == "aenable" ? adaptor.EnableCategory(Cluster, list, _code) : adaptor.DisableCategory(Cluster, list, _code);
                    return name == "aack" ? adaptor.AcknowledgePriority(Cluster, list, _code) : name == "aenable" ? adaptor.EnablePriority(Cluster, list, _code) : adaptor.DisablePriority(Cluster, list, _code);
                case "record":
                    int record = int.Parse(words[1]);
                    return name == "aack" ? adaptor.AcknowledgeRecordNumber(Cluster, record, _code) : name == "aenable" ? adaptor.EnableRecordNumber(Cluster, record, _code) : adaptor.DisableRecordNumber(Cluster, record, _code);
                default:
                    // Any other first word acknowledges the tag in words[1], whichever of the
                    // three names was called.
                    return adaptor.AcknowledgeTag(Cluster, words[1], _code);
            }
        }

        /// <summary>
        /// Prints the record count and then walks the view from MoveFirst while MoveNext returns
        /// true. This moves the view's cursor, which "amove" also uses.
        /// </summary>
        private static void PrintAdaptorRows(short view)
        {
            var adaptor = LegacyAdaptor.Instance;
            Console.WriteLine("  {0} records", adaptor.GetNoRecords(view));
            for (bool more = adaptor.MoveFirst(view); more; more = adaptor.MoveNext(view))
                PrintAdaptorRow(adaptor.GetCurrentRow(view));
        }

        private static void PrintAdaptorRow(AlarmData data)
        {
            // A null row, as when the view has no current row, prints nothing.
            if (data != null)
                Console.WriteLine("  {0} {1} {2} {3}", data.Tag, data.State, data.Active ? "active" : "cleared", data.sDesc);
        }

        /// <summary>
        /// Every call that names no cluster uses the first configured cluster, so the model file
        /// needs at least one "cluster" line.
        /// </summary>
        private static string Cluster
        {
            get { return _model.Configuration.Clusters[0].ClusterName; }
        }

        /// <summary>
        /// Prints the current view's state, its available records (with a mark when they are not
        /// ready) and each row it holds. It throws when no view has been made.
        /// </summary>
        private static void PrintRows()
        {
            bool ready;
            int available = _view.GetAvailableRecords(out ready);
            Console.WriteLine("  {0}, {1} records{2}", _view.State, available, ready ? "" : " (not ready)");
            // A view with null Rows prints only the header line.
            for (int index = 0; _view.Rows != null && index < _view.Rows.Count; index++)
            {
                IAlarmRow row = _view[index];
                Console.WriteLine("  {0} {1} {2} {3}{4}{5} priority {6}: {7} {8:yyyy-MM-dd HH:mm:ss} {9}", row.RecNo, row.Tag, row.State,
                    row.Active ? "active" : "cleared", row.Acknowledged ? " acknowledged" : "", row.Enabled ? "" : " disabled", row.Priority, row.Description,
                    row.RecordTime, row.Message);
            }
        }

        /// <summary>
        /// Turns a finished task into one printed word. It returns "not started" for null, "failed:
        /// " with the message for an exception, and otherwise the task's Prop1 value or "done".
        /// </summary>
        private static string Describe(ITask task)
        {
            if (task == null)
                return "not started";
            if (task.Exception != null)
                return "failed: " + task.Exception.Message;
            // Looks up Prop1 by name on the task's runtime type, so tasks of any result type can
            // be described. For example, a task whose Prop1 is true prints "True", and a null
            // Prop1 prints an empty string.
            var result = task.GetType().GetProperty("Prop1");
            return result == null ? "done" : Convert.ToString(result.GetValue(task, null));
        }
    }
}
