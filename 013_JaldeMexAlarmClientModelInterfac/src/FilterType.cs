namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Unknown is -1 and SOE is 0.
    /// </summary>
    public enum FilterType
    {
        Unknown = -1,
        SOE,
        ActiveAlarm,
        ConfigAlarm,
        CAE,
        DisabledAlarm,
        Unacknowledged,
        Acknowledged,
        On,
        Off,
        Configuration,
        ALARM_SUMMARY,
        ConfigCurrentAlarms,
        ConfigAlarmEvent,
        RecentAlarm,
        History,
        Journal,
        Commented,
        UnCommented,
        Suppressed,
        CIDistinct,
        AllAlarms,
        AllAlarmsHb,
        PORT,
        CLUSTER,
        ALARM_CLASS,
        AREA,
        SOURCE_GROUP,
        ALARM_FIELD,

        // The names the adaptor, the model and the connection manager use for the same types.
        UNKNOWN = Unknown,
        Undefined = Unknown,
        InvalidFilterCode = Unknown,
        Current = ActiveAlarm,
        Alarm = ActiveAlarm,
        ALARM = ActiveAlarm,
        ActiveAlarms = ActiveAlarm,
        Config = ConfigAlarm,
        // The configuration filter's type until one is set: its reads go to the configuration tables.
        None = ConfigAlarm,
        ConfigAlarms = ConfigAlarm,
        CurrentAlarms = CAE,
        Summary = CAE,
        Disabled = DisabledAlarm,
        DisabledAlarms = DisabledAlarm,
        Historical = History,
        Timeline = SOE,
        Soe = SOE,
        // The filter engine's names for the alarm states of the runtime's display types.
        ValidAlarms = Unacknowledged,
        RaiseRtnAlarm = Acknowledged,
        NormAlarms = On,
        RtnAlarms = Off,
        // The journal and the summary, as the adaptor's comments ask for them.
        Default = SOE,
        Detail = Summary,
        // The adaptor's command filters pick their alarms by their row filter or keys alone.
        ComputedFilter = AllAlarms,
        RowList = AllAlarms,
        DisableRowList = AllAlarms,
        EnableRowList = AllAlarms,
        // The adaptor's event queue takes every alarm its row filter picks, whatever its state.
        RealtimeFilter = AllAlarms,
    }
}
