using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// This is the callback type for changes in a connection's status.
    /// </summary>
    public delegate void ConnectionStatusEventHandler(ConnectionStatusChangedEventArgs args);

    /// <summary>
    /// This delegate type is for recordvariable get callback, which is used to get specific BOOL array from legacy client.
    /// </summary>
    /// <returns>BOOL array from legacy client</returns>
    public delegate bool[] RuntimeCallbackForGetBooleanArray();

    /// <summary>
    /// The kinds of view the adaptor tells apart: a context view follows the user's session (the
    /// live display views).
    /// </summary>
    public static class ViewType
    {
        public const AlarmViewType ContextView = AlarmViewType.Display;
    }

    /// <summary>
    /// This enumeration describes record variable context.
    /// </summary>
    public enum RecVarContext
    {
        /// <summary>For get alarm delay record variable</summary>
        DelayGet = 0,
        /// <summary>For set alarm delay record variable</summary>
        DelaySet = 1,
        /// <summary>For get alarm threshold record variable</summary>
        ThresholdGet = 2,
        /// <summary>For set alarm threshold record variable</summary>
        ThresholdSet = 3,
        /// <summary>For get alarm's input field</summary>
        FieldGet = 4
    };

    /// <summary>
    /// This delegate type is for register Legacy function.
    /// </summary>
    /// <param name="args">contains information of Server Locale status</param>
    public delegate void ServerLocaleChangedEventHandler(ServerLocaleChangedEventArgs args);

    /// <summary>
    /// This delegate type is an event processor for reference count of cache AlarmCounts unblock.
    /// It is invoked by alarm view manager when AlarmViewManager query data successfully.
    /// </summary>
    /// <param name="hCode">Indicates the identifier of a view page of alarm or summary.</param>
    /// <param name="results">Alarm count result.</param>
    /// <param name="type">Types of alarm count.</param>
    public delegate void AlarmCountUnblockEventHandler(short hCode, IAlarmCountResults results, AlarmCountType type);

    /// <summary>
    /// This enumeration describes type of ALARM COUNT we support.
    /// </summary>
    public enum AlarmCountType
    {
        /// <summary>Counts of alarm events.</summary>
        Count               = 0,

        /// <summary>Highest priority of unack alarm events.</summary>
        HighestPriUnack     = 1,

        /// <summary>Alarm exist - true or false.</summary>
        AlarmsExist         = 2,

        /// <summary>Record count of the view the runtime's alarm count function asks for.</summary>
        DataView            = 3
    }

    /// <summary>
    /// This delegate type is an event processor for ready information event.
    /// It is invoked by alarm view manager when AlarmViewManager query data successfully.
    /// </summary>
    /// <param name="args">notification of records ready event arguments</param>
    public delegate void AlarmViewReadyEventHandler(AlarmViewReadyEventArgs args);
}
