using System;
using JaldeMex.Alarm.Client.Model.Interfaces;

using AlarmKind = JaldeMex.Alarm.Client.Model.Interfaces.AlarmType;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// Snapshot of one alarm row, in the shapes the runtime's alarm functions read: texts never
    /// null, times as runtime seconds since 1970 UTC (0 when the row has none), and the state word
    /// as the row's state numeric. The kinds below add the members of their alarm type.
    /// </summary>
    public class AlarmData : IDisposable
    {
        private const int CustomCount = 8;

        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string[] _custom = new string[CustomCount];

        // Fields, as the runtime's formatters name them.
        public readonly string sDesc;
        public readonly string sUserName;
        public readonly string sUserDesc;
        public readonly string sUserLocation;
        public readonly string sUserFullName;
        public readonly string sNativeComment;
        public readonly short nState;
        public readonly AlarmFilterConstants.LogStateType nLogState;
        public readonly uint nQuality;

        /// <summary>
        /// A null row gives an empty record: empty texts, zero numbers and times.
        /// </summary>
        public AlarmData(IAlarmRow row)
        {
            if (row == null)
            {
                sDesc = sUserName = sUserDesc = sUserLocation = sUserFullName = sNativeComment = string.Empty;
                Comment = AlmComment = LogState = Tag = TagEx = Name = Equipment = Item = Cluster = string.Empty;
                AlarmType = Classification = Help = PagingGroup = Paging = RecordId = string.Empty;
                State = SumState = TimestampQuality = Message = Source = Type = SumType = string.Empty;
                for (int i = 0; i < CustomCount; i++)
                {
                    _custom[i] = string.Empty;
                }
                return;
            }

            sDesc = Text(row.Description);
            sUserName = Text(row.UserName);
            sUserDesc = Text(row.UserDesc);
            sUserLocation = Text(row.UserLocation);
            sUserFullName = Text(row.FullName);
            sNativeComment = Text(row.NativeComment);
            nState = row.StateNumeric;
            nLogState = AlarmFilterConstants.GetLogStateType(row.StateNumeric);
            nQuality = row.QualityNumeric;

            Comment = Text(row.Comment);
            AlmComment = Text(row.AlarmComment);
            LogState = Text(row.LogState);
            Tag = Text(row.Tag);
            TagEx = Text(row.TagEx);
            Name = Text(row.Name);
            Equipment = Text(row.Equipment);
            Item = Text(row.Item);
            Cluster = Text(row.Cluster);
            AlarmType = Text(row.AlarmType);
            Classification = Text(row.Classification);
            Help = Text(row.Help);
            PagingGroup = Text(row.PagingGroup);
            Paging = Text(row.Paging);
            RecordId = Text(row.RecordId);
            State = Text(row.State);
            SumState = Text(row.SumState);
            TimestampQuality = Text(row.TimestampQuality);
            Message = Text(row.Message);
            Source = Text(row.Source);
            Type = Text(row.FieldValue<string>(AlarmFilterConstants.Type));
            // The row has no summary type member; a SUMTYPE column is read when the row carries
            // one, and otherwise the TYPE column, the type description of the alarm's state.
            SumType = Text(row.FieldValue<string>(AlarmFilterConstants.SumType, row.FieldValue<string>(AlarmFilterConstants.Type)));

            // The row's time of the record, the event time the runtime shows as the alarm's time.
            Time = ToRuntimeTime(row.RecordTime);
            // The time the server received the record.
            RecTime = ToRuntimeTime(row.ReceiptTime);
            ActiveTime = ToRuntimeTime(row.ActiveTime);
            OffTime = ToRuntimeTime(row.OffTime);
            AckTime = ToRuntimeTime(row.AckTime);
            Active = row.Active;
            DeltaTime = row.DeltaTime;
            CommentNo = row.CommentNo;

            TypeNum = row.TypeNum;
            Priority = (ushort)row.Priority;
            Category = (ushort)row.Category;
            Priv = (ushort)row.Privilege;
            Area = row.Area;
            AcqError = row.AcqError;

            for (int i = 0; i < CustomCount; i++)
            {
                _custom[i] = Text(row.GetCustom(i));
            }
        }

        public string Comment { get; private set; }
        public string AlmComment { get; private set; }
        public string LogState { get; private set; }
        public string Tag { get; private set; }
        public string TagEx { get; private set; }
        public string Name { get; private set; }
        public string Equipment { get; private set; }
        public string Item { get; private set; }
        public string Cluster { get; private set; }
        public string AlarmType { get; private set; }
        public string Classification { get; private set; }
        public string Help { get; private set; }
        public string PagingGroup { get; private set; }
        public string Paging { get; private set; }
        public string RecordId { get; private set; }
        public string State { get; private set; }
        public string SumState { get; private set; }
        public string TimestampQuality { get; private set; }
        public string Message { get; private set; }
        public string Source { get; private set; }
        public string Type { get; private set; }
        public string SumType { get; private set; }

        public uint Time { get; private set; }
        public uint RecTime { get; private set; }
        public uint ActiveTime { get; private set; }
        public uint OffTime { get; private set; }
        public uint AckTime { get; private set; }
        public bool Active { get; private set; }
        public int DeltaTime { get; private set; }
        public int CommentNo { get; private set; }

        public int TypeNum { get; private set; }
        public ushort Priority { get; private set; }
        public ushort Category { get; private set; }
        public ushort Priv { get; private set; }
        public int Area { get; private set; }
        public short AcqError { get; private set; }

        /// <summary>
        /// Custom text by zero-based index (0 is CUSTOM1); an index past the eighth gives an empty
        /// text. Named as the accessor of the indexed property the runtime calls.
        /// </summary>
        public string get_Custom(int index)
        {
            return (index >= 0 && index < CustomCount) ? _custom[index] : string.Empty;
        }

        /// <summary>
        /// Picks the kind from the row's TYPENUM: digital (and timestamped digital), analog (and
        /// timestamped analog), advanced, multi-state digital; any other type gives the common data.
        /// </summary>
        public static AlarmData GetAlarmDataFromRow(IAlarmRow row)
        {
            if (row == null)
            {
                return new AlarmData(null);
            }

            switch ((AlarmKind)row.TypeNum)
            {
                case AlarmKind.Digital:
                case AlarmKind.TimestampedDigital:
                    return new DigitalAlarmData(row);
                case AlarmKind.Analog:
                case AlarmKind.TimestampedAnalog:
                    return new AnalogAlarmData(row);
                case AlarmKind.Advanced:
                    return new AdvancedAlarmData(row);
                case AlarmKind.MultiStateDigital:
                    return new MultiStateDigitalAlarmData(row);
                default:
                    return new AlarmData(row);
            }
        }

        /// <summary>
        /// The snapshot holds only managed copies, so there is nothing to release; the adaptor
        /// disposes it when it replaces a view's current row.
        /// </summary>
        public void Dispose()
        {
        }

        protected static string Text(string value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Row times are UTC (unset ones 1970-01-01 or the minimum), so anything at or before the
        /// epoch gives 0, which the runtime shows as no time.
        /// </summary>
        private static uint ToRuntimeTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
            {
                time = time.ToUniversalTime();
            }

            double seconds = (time - _epoch).TotalSeconds;
            if (seconds <= 0)
            {
                return 0;
            }

            return seconds >= uint.MaxValue ? uint.MaxValue : (uint)seconds;
        }
    }

    /// <summary>
    /// Analog alarm (also timestamped analog): limits, deadband, rate, value and their delays.
    /// </summary>
    public class AnalogAlarmData : AlarmData
    {
        public AnalogAlarmData(IAlarmRow row)
            : base(row)
        {
            if (row == null)
            {
                return;
            }

            High = row.High;
            HighHigh = row.HighHigh;
            Low = row.Low;
            LowLow = row.LowLow;
            Deviation = row.Deviation;
            Deadband = row.Deadband;
            Rate = row.Rate;
            Value = row.Value;
            SetPoint = row.SetPoint;
            Format = (uint)row.ValueFormat;
            HHDelay = row.HighHighDelay;
            HDelay = row.HighDelay;
            LDelay = row.LowDelay;
            LLDelay = row.LowLowDelay;
            DevDelay = row.DeviationDelay;
        }

        public float High { get; private set; }
        public float HighHigh { get; private set; }
        public float Low { get; private set; }
        public float LowLow { get; private set; }
        public float Deviation { get; private set; }
        public float Deadband { get; private set; }
        public float Rate { get; private set; }
        public float Value { get; private set; }
        public float SetPoint { get; private set; }
        public uint Format { get; private set; }
        public int HHDelay { get; private set; }
        public int HDelay { get; private set; }
        public int LDelay { get; private set; }
        public int LLDelay { get; private set; }
        public int DevDelay { get; private set; }
    }

    /// <summary>
    /// Digital alarm (also timestamped digital).
    /// </summary>
    public class DigitalAlarmData : AlarmData
    {
        public DigitalAlarmData(IAlarmRow row)
            : base(row)
        {
            Delay = (row != null) ? row.Delay : 0;
        }

        public int Delay { get; private set; }
    }

    /// <summary>
    /// Multi-state digital alarm: the descriptions of its states and its suppression.
    /// </summary>
    public class MultiStateDigitalAlarmData : AlarmData
    {
        private const int StateCount = (int)AlarmFilterConstants.AlarmStates.On7 + 1;

        private readonly string[] _stateDesc = new string[StateCount];

        public MultiStateDigitalAlarmData(IAlarmRow row)
            : base(row)
        {
            CurrentStateDesc = Text((row != null) ? row.StateDesc : null);
            OldStateDesc = Text((row != null) ? row.OldStateDesc : null);
            SupressionGroup = (row != null) ? row.SupressionGroup : 0;
            SupressionLevel = (row != null) ? row.SupressionLevel : 0;

            for (int i = 0; i < StateCount; i++)
            {
                _stateDesc[i] = Text((row != null) ? row.GetStateDesc(i) : null);
            }
        }

        public string CurrentStateDesc { get; private set; }
        public string OldStateDesc { get; private set; }
        public int SupressionGroup { get; private set; }
        public int SupressionLevel { get; private set; }

        /// <summary>
        /// Configured description of state index 0 to 7; any other index gives an empty text.
        /// Named as the accessor of the indexed property the runtime calls.
        /// </summary>
        public string get_StateDesc(int index)
        {
            return (index >= 0 && index < StateCount) ? _stateDesc[index] : string.Empty;
        }
    }

    /// <summary>
    /// Advanced alarm.
    /// </summary>
    public class AdvancedAlarmData : AlarmData
    {
        public AdvancedAlarmData(IAlarmRow row)
            : base(row)
        {
            Delay = (row != null) ? row.Delay : 0;
        }

        public int Delay { get; private set; }
    }
}
