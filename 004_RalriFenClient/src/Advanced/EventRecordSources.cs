namespace RalriFen.Client.Advanced
{
    /// <summary>The source a journal record names for what wrote it.</summary>
    public enum EventRecordSources
    {
        System = 1
    }

    /// <summary>Within the source, the part that wrote the journal record.</summary>
    public enum EventRecordSubSources
    {
        SourceAlarmsClient = 1
    }
}
