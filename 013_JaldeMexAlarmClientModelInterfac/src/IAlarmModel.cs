/*
 * The alarm model's entry point. Besides user, configuration, release and delayed-command
 * services, it builds filters, commands, views and event queues. The CreateFilter overloads take
 * more of the same settings in turn: type and text; then fields, order keys and clusters; then
 * maximum rows; then area and category filters. Commands, archive commands, views and event queues
 * are each built for a user connection session.
 */
using System.Collections;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmModel : IUserServices, IConfigurationServices, IReleasable, IDelayedCommand
    {
        IDictionary<string, IFieldDescriptor> TranslationDictionary { get; }

        IAlarmModelConfiguration Configuration { get; }

        /// <summary>
        /// The category of the model's log messages.
        /// </summary>
        string LoggingCategory { get; }

        IUserConnectionSessionProxy CreateUserSession(IDBCredential credential);

        IAlarmFilter CreateFilter();

        IAlarmFilter CreateFilter(FilterType type, string filterText);

        IAlarmFilter CreateFilter(FilterType type, string filterText,
            string fields, string orderKeys, string clusters);

        /// <summary>
        /// The only overload that selects rows by keys rather than by filter text; the keys are an
        /// untyped IEnumerable.
        /// </summary>
        IAlarmFilter CreateFilter(FilterType type, IEnumerable Keys);

        IAlarmFilter CreateFilter(FilterType type, string rowFilterText,
            string fields, string orderKeys, string clusters, int maxRows);

        IAlarmFilter CreateFilter(FilterType type, string rowFilterText,
            string fields, string orderKeys, string clusters,
            int maxRows, string areaFilter, string categoryFilter);

        IAlarmCommand CreateCommand(IUserConnectionSession session);

        IArchiveCommand CreateArchiveCommand(IUserConnectionSession session);

        IAlarmView CreateView(IAlarmFilter alarmFilter,
            AlarmViewType viewType, IUserConnectionSession session);

        IEventQueue CreateEventQueue(IAlarmFilter alarmFilter, IUserConnectionSession session);

        void SetDefaultDictionary(IDictionary<string, string> externaldictionary);
    }
}
