namespace Tests.AlarmClientModel
{
    using System;
    using System.Collections.Concurrent;
    using JaldeMex.Alarm.Client.Model;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using Torleren.Platform.Tasks;
    using Xunit;

    /// <summary>
    /// The alarm model's filters: the row-filter parser over the model's field dictionary, and a
    /// filter's setters raising FilterModified through the task runtime.
    /// </summary>
    [Collection("AlarmClient")]
    public class FilterTests
    {
        private const int Wait = 10000;
        private static readonly ITaskQueue Queue = TaskManager.Default.CreateQueue("AlarmModel");

        static FilterTests()
        {
            // As the host starts the model; the parser takes the model's translation dictionary.
            Tests.AlarmClient.Node.Start();
        }

        [Fact]
        public void RowFiltersParseOverTheModelFields()
        {
            string parsed;
            Assert.Equal(AlarmError.Ok, AlarmFilter.ParseRowFilters("TAG=Pump*;CATEGORY=1", out parsed));
            Assert.Equal("(TAG=Pump*) and (CATEGORY=1)", parsed);

            // A bare pattern is a tag filter.
            Assert.Equal(AlarmError.Ok, AlarmFilter.ParseRowFilters("Pump1", out parsed));
            Assert.Equal("TAG=Pump1", parsed);

            Assert.Equal(AlarmError.ParserError, AlarmFilter.ParseRowFilters("NOSUCH=1", out parsed));
            Assert.Null(parsed);
            Assert.Equal(AlarmError.ParserError, AlarmFilter.ParseRowFilters("(TAG=A OR TAG=B", out parsed));
            Assert.Null(parsed);
        }

        [Fact]
        public void SettersRaiseFilterModified()
        {
            var filter = new AlarmFilter(Queue, FilterType.Current);
            var changes = new BlockingCollection<FilterModifiedEventArgs>();
            filter.FilterModified.Register(TaskManager.Default.CreateQueue("Listener"), changes.Add);
            FilterModifiedEventArgs change;

            var setType = filter.SetType(FilterType.Soe);
            setType.EnqueueAndWait();
            Assert.Equal(AlarmError.Ok, setType.Prop1);
            Assert.True(changes.TryTake(out change, Wait));
            Assert.Equal(FilterType.Soe, change.Type);
            Assert.Equal(AlarmFilterConstants.SOEDefaultFields, change.FieldNames);

            var setRows = filter.SetRowFiltersAsString("Pump1");
            setRows.EnqueueAndWait();
            Assert.Equal(AlarmError.Ok, setRows.Prop1);
            Assert.True(changes.TryTake(out change, Wait));
            Assert.Equal("Pump1", change.RowFilters);
            Assert.Equal("TAG=Pump1", filter.ParsedRowFilter);

            // A filter that does not parse keeps the old one and raises nothing.
            setRows = filter.SetRowFiltersAsString("NOSUCH=1");
            setRows.EnqueueAndWait();
            Assert.Equal(AlarmError.ParserError, setRows.Prop1);
            Assert.Equal("Pump1", filter.RowFiltersAsString);
            Assert.False(changes.TryTake(out change, 500));
        }

        [Fact]
        public void ALinkedFilterPassesOnTheRowFilterAsGiven()
        {
            // A view's filter linked to a named one tells its listeners the text, not the SQL.
            var named = new AlarmFilter(Queue, FilterType.Current);
            var linked = new AlarmFilter(Queue, FilterType.Current);
            linked.LinkTo(named, new FilterModifiedEventFlags(FilterModifiedEventType.RowFilters)).EnqueueAndWait();
            var changes = new BlockingCollection<FilterModifiedEventArgs>();
            linked.FilterModified.Register(TaskManager.Default.CreateQueue("Listener"), changes.Add);
            named.SetRowFiltersAsString("TAG=Pump*;CATEGORY=1").EnqueueAndWait();
            FilterModifiedEventArgs change;
            Assert.True(changes.TryTake(out change, Wait));
            Assert.Equal("TAG=Pump*;CATEGORY=1", change.RowFilters);
        }
    }
}
