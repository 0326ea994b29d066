namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Class containing the constants used to manage Alarm Model's record properties.
    /// </summary>
    public class AlarmFilterConstants
    {
        #region characters

        /// <summary>
        /// Delimiter used to seperate multiple filter strings
        /// </summary>
        public const char FilterDelimiter = ';';

        /// <summary>
        /// Delimiter used to list mulitiple fields
        /// </summary>
        public const char FieldDelimiter = ',';

        #endregion

        #region field names

        #region Table Names

        /// <summary>
        /// constant CDBEventJournal table name
        /// </summary>
        public const string CDBEventJournal = "CDBEventJournal";

        /// <summary>
        /// constant CIAlarmObject table name
        /// </summary>
        public const string CIAlarmObject = "CIAlarmObject";

        /// <summary>
        /// constant CIAnalogAlarm table name
        /// </summary>
        public const string CIAnalogAlarm = "CIAnalogAlarm";

        /// <summary>
        /// constant CIMultiStateDigAlarm table name
        /// </summary>
        public const string CIMultiStateDigAlarm = "CIMultiStateDigAlarm";

        /// <summary>
        /// constant CAlarm table name
        /// </summary>
        public const string CAlarm = "CAlarm";

        /// <summary>
        /// constant DTAlarmSummary table name
        /// </summary>
        public const string DTAlarmSummary = "DTAlarmSummary";

        /// <summary>
        /// constant DTAlarmState table name
        /// </summary>
        public const string DTAlarmState = "DTAlarmState";

        /// <summary>
        /// constant DTAlarmLogState table name
        /// </summary>
        public const string DTAlarmLogState = "DTAlarmLogState";

        /// <summary>
        /// constant DTAlarmSumState table name
        /// </summary>
        public const string DTAlarmSumState = "DTAlarmSumState";

        /// <summary>
        /// constant DTTimeQuality table name
        /// </summary>
        public const string DTTimeQuality = "DTTimeQuality";

        /// <summary>
        /// constant DTTranslation name
        /// </summary>
        public const string DTTranslation = "DTTranslation";

        /// <summary>
        /// constant DTAlarmType name
        /// </summary>
        public const string DTAlarmType = "DTAlarmType";

        #endregion

        #region CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary

        /// <summary>
        /// constant RecNo field name
        /// specifies field name in the Alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary
        /// </summary>
        public const string RecNo = "RECNO";

        /// <summary>
        /// constant ConfigTime field name
        /// specifies field name in the Alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary
        /// </summary>
        public const string ConfigTime = "CONFIGTIME";

        #endregion

        #region CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm

        /// <summary>
        /// constant EventCookie field name
        /// Specifies field name in the database specified
        /// </summary>
        public const string EventCookie = "EVENTCOOKIE";

        /// <summary>
        /// constant RecordTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary
        /// </summary>
        public const string RecordTime = "RECORDTIME";

        /// <summary>
        /// constant ReceiptTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary
        /// </summary>
        public const string ReceiptTime = "RECEIPTTIME";

        /// <summary>
        /// constant ActiveTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary
        /// </summary>
        public const string ActiveTime = "ACTIVETIME";

        /// <summary>
        /// constant AlarmLastUpdateTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm, CAlarm and DTAlarmSummary
        /// </summary>
        public const string AlarmLastUpdateTime = "ALARMLASTUPDATETIME";

        /// <summary>
        /// constant Source field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Source = "SOURCE";

        /// <summary>
        /// constant Tag field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Tag = "TAG";

        /// <summary>
        /// constant TagEx field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string TagEx = "TAGEX";

        /// <summary>
        /// constant Equipment field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Equipment = "EQUIPMENT";

        /// <summary>
        /// constant Message field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Message = "MESSAGE";

        /// <summary>
        /// constant Description field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Description = "DESCRIPTION";

        /// <summary>
        /// constant Name field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Name = "NAME";

        /// <summary>
        /// constant Comment field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Comment = "COMMENT";

        /// <summary>
        /// constant State field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string State = "STATE";

        /// <summary>
        /// constant LogState field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string LogState = "LOGSTATE";

        /// <summary>
        /// constant StateDesc field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string StateDesc = "STATEDESC";

        /// <summary>
        /// constant OldStateDesc field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string OldStateDesc = "OLDSTATEDESC";

        /// <summary>
        /// constant Active field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Active = "ACTIVE";

        /// <summary>
        /// constant AcqError field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string AcqError = "ACQERROR";

        /// <summary>
        /// constant Disabled field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Disabled = "DISABLED";

        /// <summary>
        /// constant Acknowledged field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Acknowledged = "ACKNOWLEDGED";

        /// <summary>
        /// constant UserName field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string UserName = "USERNAME";

        /// <summary>
        /// constant UserLocation field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string UserLocation = "USERLOCATION";

        /// <summary>
        /// constant AlarmComment field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string AlarmComment = "ALMCOMMENT";

        /// <summary>
        /// constant Area field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Area = "AREA";

        /// <summary>
        /// constant Category field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Category = "CATEGORY";

        /// <summary>
        /// constant Classification field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Classification = "CLASSIFICATION";

        /// <summary>
        /// constant Privilege field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Privilege = "PRIVILEGE";

        /// <summary>
        /// constant Help field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Help = "HELP";

        /// <summary>
        /// constant Paging field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Paging = "PAGING";

        /// <summary>
        /// constant PagingGroup field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string PagingGroup = "PAGINGGROUP";

        /// <summary>
        /// constant CustomX field names
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Custom = "CUSTOM";

        /// <summary>
        /// constant Delay field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Delay = "DELAY";

        /// <summary>
        /// constant Cluster field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Cluster = "CLUSTER";

        /// <summary>
        /// constant RecordId field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string RecordId = "RECORDID";

        /// <summary>
        /// constant InvariantRecordId field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string InvariantRecordId = "INVARIANTRECORDID";

        /// <summary>
        /// constant Priority field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string Priority = "PRIORITY";

        /// <summary>
        /// constant SeqNo field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string SeqNo = "SEQNO";

        /// <summary>
        /// constant CommentNo field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string CommentNo = "COMMENTNO";

        /// <summary>
        /// constant AcknowledgedTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string AcknowledgedTime = "ACKTIME";

        /// <summary>
        /// constant OffTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string OffTime = "OFFTIME";

        /// <summary>
        /// constant DeltaTime field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string DeltaTime = "DELTATIME";

        /// <summary>
        /// constant CacheReadyState field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string CacheReadyState = "CACHESTATE";

        /// <summary>
        /// constant SupressionLevel field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string SupressionLevel = "SUPRESSIONLEVEL";

        /// <summary>
        /// constant SupressionGroup field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string SupressionGroup = "SUPRESSIONGROUP";

        #endregion

        #region CIAnalogAlarm

        /// <summary>
        /// constant Low field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Low = "LOW";

        /// <summary>
        /// constant LowLow field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string LowLow = "LOWLOW";

        /// <summary>
        /// constant High field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string High = "HIGH";

        /// <summary>
        /// constant HighHigh field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string HighHigh = "HIGHHIGH";

        /// <summary>
        /// constant Deviation field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Deviation = "DEVIATION";

        /// <summary>
        /// constant LowDelay field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string LowDelay = "LOWDELAY";

        /// <summary>
        /// constant LowLowDelay field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string LowLowDelay = "LOWLOWDELAY";

        /// <summary>
        /// constant HighDelay field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string HighDelay = "HIGHDELAY";

        /// <summary>
        /// constant HighHighDelay field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string HighHighDelay = "HIGHHIGHDELAY";

        /// <summary>
        /// constant DeviationDelay field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm 
        /// </summary>
        public const string DeviationDelay = "DEVIATIONDELAY";

        /// <summary>
        /// constant Rate field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Rate = "RATE";

        /// <summary>
        /// constant Deadband field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Deadband = "DEADBAND";

        /// <summary>
        /// constant Value field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Value = "VALUE";

        /// <summary>
        /// constant Setpoint field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Setpoint = "SETPOINT";

        /// <summary>
        /// constant Format field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject, CIAnalogAlarm and CIMultiStateDigAlarm
        /// </summary>
        public const string Format = "FORMAT";

        #endregion

        #region CIAlarmObject

        /// <summary>
        /// constant AlarmType field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject
        /// </summary>
        public const string AlarmType = "ALARMTYPE";

        /// <summary>
        /// constant TypeNum field name
        /// specifies field name in the alarm summary database. i.e. CDBEventJournal, CIAlarmObject, CIAnalogAlarm, CIMultiStateDigAlarm and CAlarm
        /// </summary>
        public const string TypeNum = "TYPENUM";

        /// <summary>
        /// constant SummaryId field name
        /// specifies field name in the alarm summary database. i.e. CIAlarmObject
        /// </summary>
        public const string SummaryId = "SUMMARYID";

        #endregion

        #region DTAlarmSummary
        /// <summary>
        /// constant FullName field name
        /// specifies field name in the alarm summary database. i.e. DTAlarmSummary
        /// </summary>
        public const string FullName = "FULLNAME";

        /// <summary>
        /// constant UserDesc field name
        /// specifies field name in the alarm summary database. i.e. DTAlarmSummary
        /// </summary>
        public const string UserDesc = "USERDESC";

        /// <summary>
        /// constant NativeComment field name
        /// specifies field name in the alarm summary database. i.e. DTAlarmSummary
        /// </summary>
        public const string NativeComment = "NATIVE_COMMENT";

        /// <summary>
        /// constant Historian field name
        /// specifies field name in the alarm summary database. i.e. DTAlarmSummary
        /// </summary>
        public const string Historian = "HISTORIAN";

        /// <summary>
        /// constant Item field name
        /// specifies field name in the alarm summary database. i.e. DTAlarmSummary
        /// </summary>
        public const string Item = "ITEM";
        #endregion

        #region DTAlarmState
        /// <summary>
        /// constant SumStateNumeric field name
        /// specifies field name in the alarm state table. i.e. DTAlarmState
        /// </summary>
        public const string SumStateNumeric = "SUMSTATENUMERIC";

        /// <summary>
        /// constant SumState field name
        /// specifies field name in the alarm state table. i.e. DTAlarmState
        /// </summary>
        public const string SumState = "SUMSTATE";

        #endregion

        #region DTAlarmLogState
        /// <summary>
        /// constant StatenNumeric field name
        /// specifies field name in the Log State db. i.e. DTAlarmLogState
        /// </summary>
        public const string StateNumeric = "STATENUMERIC";

        /// <summary>
        /// constant StateBits file name
        /// specifies field name in the Log State db. i.e. DTAlarmLogState
        /// </summary>
        public const string StateBits = "STATEBITS";

        /// <summary>
        /// constant IsAlarmState file name
        /// specifies field name in the Log State db. i.e. DTAlarmLogState
        /// </summary>
        public const string IsAlarmState = "ISALARMSTATE";

        #endregion

        #region DTTimeQuality
        /// <summary>
        /// constant quality number field name
        /// specifies field name in the time quality table i.e. DTTimeQuality
        /// </summary>
        public const string QualityNumeric = "QUALITYNUMERIC";

        /// <summary>
        /// constant Time stamp quality field name
        /// specifies field name in the time quality table i.e. DTTimeQuality
        /// </summary>
        public const string TimestampQuality = "TIMESTAMPQUALITY";
        #endregion

        #region DTAlarmType

        /// <summary>
        /// constant AlarmType field name
        /// specifies field name in the Log State db. i.e. DTAlarmType
        /// </summary>
        public const string Type = "TYPE";

        /// <summary>
        /// constant SumType field name
        /// specifies field name in the Log State db. i.e. DTAlarmType
        /// </summary>
        public const string SumType = "SUMTYPE";

        #endregion

        #region DTAlarmSumState 

        /// <summary>
        /// constant Unacknowledged field name
        /// specifies field name in the Log State db. i.e. DTAlarmSumState
        /// </summary>
        public const string Unacknowledged = "UNACKNOWLEDGED";

        #endregion

        #region DTAlarmTimeQuality

        /// <summary>
        /// constant TimeQuality field name
        /// specifies field name in the Log State db. i.e. DTAlarmTimeQuality
        /// </summary>
        public const string TimeQuality = "TIMEQUALITY";


        /// <summary>
        /// constant TimeQuality field name
        /// specifies field name in the Log State db. i.e. DTAlarmTimeQuality.
        /// </summary>
        public const string TimeQualityDescription = "TIMEQUALITYDESC";
        #endregion

        #region DTTranslation

        /// <summary>
        /// constant Translation Type field name
        /// specifies field name in the Log State db. i.e. DTTranslation
        /// </summary>
        public const string TranslationType = "TYPE";

        /// <summary>
        /// constant Translation Description field name
        /// specifies field name in the Log State db. i.e. DTTranslation
        /// </summary>
        public const string TranslationDescription = "DESCRIPTION";

        #endregion

        #region Others, no mapping yet

        /// <summary>
        /// Reserved for future
        /// </summary>
        public const string TypeBits = "TypeBits";

        /// <summary>
        /// Reserved for future
        /// </summary> 
        public const string TypeDesc = "TypeDesc";

        #endregion

        #region Helper Constants

        private const FieldInfoTypes configTypes = FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic | FieldInfoTypes.ConfigDetails;
        
        #endregion
        #endregion

        #region Default Fields

        /// <summary>
        /// Default fields for Alarm query. This does not include
        /// [Unack Alarm State], [Ack Alarm State], and [Alarm State] since those fields
        /// are composite of multiple fields (e.g. RECORDTIME+EVENTCOOKIE).
        /// </summary>
        public const string AlmQueryDefaultFields = RecordTime + "," + SeqNo + "," +
                                                    CommentNo + "," + Message + "," +
                                                    StateNumeric + "," + RecNo + "," + RecordId
                                                    + "," + ReceiptTime;

        /// <summary>
        /// Default Field name.
        /// </summary>
        public const string DefaultFieldName = "TAG";

        #endregion

        /// <summary>
        /// Aggregation of configuration properties known for model alarms.  This is not the static source, but only used once for instantiation.
        /// </summary>
        public static readonly List<KeyValuePair<string, FieldType>> AlarmModelFieldsTypes 
            = new List<KeyValuePair<string, FieldType>>
                {
                    new KeyValuePair<string, FieldType>(Cluster, new FieldType(TypeCode.String, FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(RecNo, new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(ConfigTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(TypeNum, new FieldType(TypeCode.Int16, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(RecordTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(ReceiptTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(ActiveTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Source, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(Tag, new FieldType(TypeCode.String, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(TagEx, new FieldType(TypeCode.String, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(Equipment, new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Item, new FieldType(TypeCode.String, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(Message,new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(Description, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Name, new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Comment, new FieldType(TypeCode.String, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(State, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(LogState, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(StateDesc, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(OldStateDesc, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(UserName, new FieldType(TypeCode.String, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(UserLocation, new FieldType(TypeCode.String, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(AlarmComment, new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Area, new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(Category, new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigBasic)),
                    new KeyValuePair<string, FieldType>(Classification, new FieldType(TypeCode.String, FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(Privilege, new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Help, new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Paging, new FieldType(TypeCode.Boolean, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(PagingGroup, new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "1", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "2", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "3", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "4", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "5", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "6", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "7", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Custom + "8", new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Delay, new FieldType(TypeCode.Int64, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(RecordId, new FieldType(TypeCode.String, FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(InvariantRecordId, new FieldType(TypeCode.String, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Low, new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(LowLow, new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(High, new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(HighHigh,new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(LowDelay,new FieldType(TypeCode.Int64, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(LowLowDelay, new FieldType(TypeCode.Int64, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(HighDelay, new FieldType(TypeCode.Int64, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(HighHighDelay, new FieldType(TypeCode.Int64, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(DeviationDelay, new FieldType(TypeCode.Int64, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Deviation, new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Rate, new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Deadband, new FieldType(TypeCode.Single, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Value, new FieldType(TypeCode.Single, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Setpoint, new FieldType(TypeCode.Single, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Format, new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Priority,new FieldType(TypeCode.Int32, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.Off,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On2,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On3,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On4,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On5,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On6,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(StateDesc+(int)AlarmStates.On7,new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(AlarmType, new FieldType(TypeCode.String, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(Active, new FieldType(TypeCode.Boolean, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Acknowledged, new FieldType(TypeCode.Boolean, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Disabled, new FieldType(TypeCode.Boolean, FieldInfoTypes.Dynamic)),
                    new KeyValuePair<string, FieldType>(CommentNo, new FieldType(TypeCode.Int32, FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(SeqNo, new FieldType(TypeCode.Int32, FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(AcknowledgedTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(OffTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(AlarmLastUpdateTime, new FieldType(TypeCode.DateTime, FieldInfoTypes.Dynamic)),
                    new KeyValuePair<string, FieldType>(EventCookie, new FieldType(TypeCode.Int32, FieldInfoTypes.Dynamic)),
                    new KeyValuePair<string, FieldType>(DeltaTime, new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(CacheReadyState, new FieldType(TypeCode.Int32, FieldInfoTypes.Internal)),
                    new KeyValuePair<string, FieldType>(SumStateNumeric, new FieldType(TypeCode.Int16, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(SumState, new FieldType(TypeCode.String, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(StateNumeric, new FieldType(TypeCode.Int16, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(StateBits, new FieldType(TypeCode.Int16, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(IsAlarmState, new FieldType(TypeCode.Boolean, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(QualityNumeric, new FieldType(TypeCode.UInt32, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(TimestampQuality, new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE)),
                    new KeyValuePair<string, FieldType>(AcqError, new FieldType(TypeCode.Int16, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(SummaryId, new FieldType(TypeCode.Int32, FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Historian,new FieldType(TypeCode.Int16, FieldInfoTypes.ConfigDetails)), 
                    new KeyValuePair<string, FieldType>(SupressionGroup,new FieldType(TypeCode.Int32, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(SupressionLevel,new FieldType(TypeCode.Int16, FieldInfoTypes.ConfigDetails)),
                    new KeyValuePair<string, FieldType>(FullName,new FieldType(TypeCode.String, FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(UserDesc,new FieldType(TypeCode.String, FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(NativeComment,new FieldType(TypeCode.String, FieldInfoTypes.SOE | FieldInfoTypes.CAE)),
                    new KeyValuePair<string, FieldType>(Type,new FieldType(TypeCode.String, FieldInfoTypes.Dynamic | FieldInfoTypes.SOE | FieldInfoTypes.CAE))
                };

        /// <summary>
        /// List of primary keys for Alarm summary tables for underlying alarm model.
        /// </summary>
        public static readonly List<string>      AlarmModelPrimaryKeys
            = AlarmModelFieldsTypes.Where(kvp => (kvp.Value.FieldInfoTypes & FieldInfoTypes.ConfigKey) != 0).Select(kvp => kvp.Key).ToList(); 
        
        /// <summary>
        /// Composite Primary keys for SOE Alarm queries
        /// </summary>
        public static readonly List<string> SOEPrimaryKeys = new List<string> {Cluster, RecordId};

        /// <summary>
        /// Composite Primary keys for CAE Alarm queries
        /// </summary>
        public static readonly List<string> CAEPrimaryKeys = new List<string> {Cluster, SummaryId};

        /// <summary>
        /// Used to lookup primary keys by AlarmQueryType. Can be used by alarm controllers to lookup correct primary key
        /// for a given filter.
        /// </summary>
        public static Dictionary<FilterType, List<string>> PrimaryKeysByType = new Dictionary<FilterType, List<string>>
        {
            { FilterType.Acknowledged, AlarmModelPrimaryKeys },
            { FilterType.ActiveAlarm, AlarmModelPrimaryKeys },
            { FilterType.CAE, CAEPrimaryKeys },
            { FilterType.ConfigAlarm, AlarmModelPrimaryKeys },
            { FilterType.Configuration, AlarmModelPrimaryKeys },
            { FilterType.DisabledAlarm, AlarmModelPrimaryKeys },
            { FilterType.Off, AlarmModelPrimaryKeys },
            { FilterType.On, AlarmModelPrimaryKeys },
            { FilterType.SOE, SOEPrimaryKeys },
            { FilterType.Unacknowledged, AlarmModelPrimaryKeys },
            { FilterType.Unknown, new List<string>() },
        };

        /// <summary>
        /// Default fields for configuration alarms.
        /// </summary>
        public static string ConfigDefaultFields = DefaultFields(FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic |
                                                                 FieldInfoTypes.ConfigDetails);

        /// <summary>
        /// List of default alarm field names for CAE queries.
        /// </summary>
        // ReSharper disable once InconsistentNaming
        public static string CAEDefaultFields = DefaultFields(FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic |
                                                              FieldInfoTypes.ConfigDetails | FieldInfoTypes.CAE);

        /// <summary>
        /// List of default alarm field names for SOE queries.
        /// </summary>
        public static string SOEDefaultFields
            = DefaultFields(FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic | FieldInfoTypes.ConfigDetails |
                            FieldInfoTypes.SOE);

        /// <summary>
        /// List of default alarm field names for live alarms.
        /// </summary>
        public static string AlarmDefaultFields
            = DefaultFields(FieldInfoTypes.ConfigKey | FieldInfoTypes.ConfigBasic | FieldInfoTypes.ConfigDetails |
                            FieldInfoTypes.Dynamic);

        /// <summary>
        /// Returns a string representation of all fields as comma-delimited.
        /// </summary>
        /// <param name="types">Flags for the desired query types, the default for each payload - config, SOE, CAE.</param>
        /// <returns>Comma-delimited list of fields to be used when querying for alarms.</returns>
        public static string DefaultFields(FieldInfoTypes types)
        {
            // Static fields initialize in textual order, so AlarmModelFieldsTypes must stay
            // declared above every static field that calls this method (ConfigDefaultFields,
            // CAEDefaultFields, SOEDefaultFields, AlarmDefaultFields). If it were moved below
            // them, it would still be null when they run. A field is kept when it shares at least
            // one flag with the requested types, not all of them. Names come out in list order,
            // and a name appears as often as it is listed.
            var result = AlarmModelFieldsTypes.Where(kvp =>
                                                           (kvp.Value.FieldInfoTypes & types) != 0)
                                              .Select(kvp => kvp.Key).ToList();
            // With types of zero, or flags no field carries, the filter matches nothing. The
            // method then returns an empty string instead of joining an empty list.
            if ((result != null) && (result.Any()))
                return string.Join(",", result);
            // Callers get an empty string, never null, when no field matches.
            return string.Empty;
        }

        #region Field Types

        /// <summary>
        /// Basic field representation.
        /// </summary>
        /// <summary>
        /// The field groups the connection manager's configuration reads ask for: the key fields,
        /// the basic fields with the alarm's live state (its priority and state come from the
        /// database too, until the alarms-and-events server reports them), and the details.
        /// </summary>
        public static class FieldInfoType
        {
            public const FieldInfoTypes Key = FieldInfoTypes.ConfigKey;
            public const FieldInfoTypes Basic = FieldInfoTypes.ConfigBasic | FieldInfoTypes.Dynamic;
            public const FieldInfoTypes Detail = FieldInfoTypes.ConfigDetails;
        }

        public class FieldType
        {
            /// <summary>
            /// Field type.
            /// </summary>
            public readonly TypeCode TypeCode = TypeCode.Empty;

            /// <summary>
            /// Contextual information for the field.
            /// </summary>
            public readonly FieldInfoTypes FieldInfoTypes = 0;

            /// <summary>
            /// Build a field context.
            /// </summary>
            /// <param name="typeCode">Type of the field.</param>
            /// <param name="fieldInfoTypes">Information about the field - SOE, CAE, Config payloads.</param>
            public FieldType(TypeCode typeCode, FieldInfoTypes fieldInfoTypes)
            {
                // The type code is used for typed values of the field. Only TypeCode values are
                // expected, and the initializer's Empty is always overwritten here.
                this.TypeCode = typeCode;
                // These flags decide which default field lists include this field. A field with no
                // flags is left out of every DefaultFields result, and a ConfigKey flag also makes
                // it a primary key.
                this.FieldInfoTypes = fieldInfoTypes;
            }
        }

        #endregion
        
        #region public enums

        /// <summary>基本アラーム状態列挙型</summary>
        public enum AlarmStates : int
        {
            /// <summary>
            /// State values occupy the low four bits of statenumeric, as read through stateMask.
            /// Off is zero, so IsAlarmOn is false for it unless the argyle bit is set.
            /// </summary>
            Off = 0   /*0*/,
            /// <summary>
            /// IsdigOn matches only this exact value. On2 through On7 do not count as digital on in
            /// IsAlarmOn, and they are also below the analog threshold.
            /// </summary>
            On = 0x1  /*1*/,  // digital or norm
            /// <summary>
            /// These values are combined with STATEDESC to build configuration field names. For
            /// example, On2 gives "STATEDESC2".
            /// </summary>
            On2 = 0x2  /*2*/,  // Multistate Digital ON
            On3 = 0x3 /*3*/,  // Multistate Digital ON
            On4 = 0x4 /*4*/,  // Multistate Digital ON
            On5 = 0x5 /*5*/,  // Multistate Digital ON
            On6 = 0x6 /*6*/,  // Multistate Digital ON
            On7 = 0x7 /*7*/,  // Multistate Digital ON
            /// <summary>
            /// analogStates is set to this value. Every state value of 8 or more counts as analog
            /// on, so all the entries from here down, and an undefined 15, make IsAlarmOn true.
            /// </summary>
            DeviationH = 0x8 /*8*/,  /* all analog alarm states */
            DeviationL = 0x9 /*9*/,
            Rate = 0xA /*10*/,
            Low = 0xb /*11*/,
            High = 0xc /*12*/,
            LowLow = 0xd /*13*/,
            /// <summary>
            /// The highest defined state is 14, which still fits within the 0x000f state mask.
            /// </summary>
            HighHigh = 0xe /*14*/,
        }

        /// <summary>拡張アラーム状態列挙型</summary>
        public enum ExtendedAlarmStates : int
        {
            /// <summary>
            /// This bit is the one unAckMask tests. When it is set, IsAck returns false. Together
            /// with Disabled it makes up stateTypeMask (0x0300).
            /// </summary>
            Unacknowledged = 0x100,
            /// <summary>
            /// This bit, together with Unacknowledged, is what GetStateType keeps. For example,
            /// 0x0301 gives 0x0300.
            /// </summary>
            Disabled = 0x200,
            /// <summary>
            /// No helper here tests this bit. IsAlarmOn looks only at ArgyleOn.
            /// </summary>
            Argyle = 0x400,
            /// <summary>
            /// This bit is the same as argyleMask. When it is set, IsAlarmOn returns true whatever
            /// the low four state bits hold.
            /// </summary>
            ArgyleOn = 0x800
        }

        /// <summary>ロググループ列挙型</summary>
        public enum LogStateType : int
        {
            /// <summary>No log state bits set.</summary>
            Unknown = 0x00,
            /// <summary>The alarm went from passive to active.</summary>
            PassiveToActiveStateChanged = 0x10,
            /// <summary>The alarm went from active to passive while unacknowledged.</summary>
            ActiveToPassiveUnAckStateChanged = 0x20,
            /// <summary>
            /// Log state values occupy bits 0x00f0 and do not overlap the state value bits or the
            /// extended bits. A masked value that matches none of these members still casts to
            /// LogStateType without error.
            /// </summary>
            Event = 0xA0,
            Ack = 0xB0,
            Unack = 0xC0,
            Enable = 0xD0,
            /// <summary>
            /// Example: 0x01C1 has log state Unack (0xC0), state value 1 (digital on), and the
            /// unacknowledged bit set.
            /// </summary>
            Disable = 0xE0,
        }
        #endregion
        #region constant consts
        /// <summary>
        /// These masks split one statenumeric into separate bit ranges: 0x000f for the state value,
        /// 0x00f0 for the log state, and 0x0300 for the state type. Bits 0x0100 and 0x0800 are
        /// tested on their own by unAckMask and argyleMask.
        /// </summary>
        const short stateMask = 0x000f;   // mask here to be explicit
        /// <summary>
        /// A cleared bit means acknowledged, so a statenumeric of zero reads as acknowledged.
        /// </summary>
        const short unAckMask = 0x0100;
        /// <summary>
        /// This must stay equal to ExtendedAlarmStates.ArgyleOn for IsArgyleOn to match that flag.
        /// </summary>
        const short argyleMask = 0x0800;
        /// <summary>
        /// This is the lowest analog state (8) and is compared with &gt;= in IsAnalogOn. Adding a
        /// state value below 8 that is not analog keeps this rule intact, but any value of 8 or
        /// more is treated as analog on.
        /// </summary>
        const short analogStates = (short)AlarmStates.DeviationH;   // && more alarms
        /// <summary>
        /// StripLogStateBits clears only these bits. For example, 0x01C1 becomes 0x0101, and the
        /// state and extended bits are kept.
        /// </summary>
        const short logStateMask = 0x00f0;
        /// <summary>
        /// This covers the Unacknowledged and Disabled bits (0x0100 | 0x0200). It leaves out the
        /// argyle bits 0x0400 and 0x0800.
        /// </summary>
        const short stateTypeMask = 0x0300;

        /// <summary>Logstateタイプを返す</summary>
        /// <param name="stateNumeric">StatenNumeric property of the alarm</param>
        /// <returns>LogStateType of the given statenumeric</returns>
        public static LogStateType GetLogStateType(short stateNumeric) { return (LogStateType)(stateNumeric & logStateMask); }
        /// <summary>Removes the log state bits from the given value</summary>
        /// <param name="value">StatenNumeric property of the alarm</param>
        /// <returns>The given statenumeric without its log state bits</returns>
        public static short StripLogStateBits(short value) { return (short)(value & ~logStateMask); }

        /// <summary>StateType mask を返す</summary>
        /// <param name="stateNumeric">StatenNumeric property of the alarm</param>
        /// <returns>StateType mask of the given statenumeric</returns>
        public static short GetStateType(short stateNumeric) { return (short)(stateNumeric & stateTypeMask); }

        /// <summary>Statenumericから抜き出したビット値</summary>
        /// <param name="statenumeric">statenumeric property of the alarm</param>
        /// <returns>value indicated by the bits of the given byte</returns>
        public static int StateValue(short statenumeric) { return statenumeric & stateMask; }
        /// <summary>アナログアラームのオンイベント</summary>
        /// <param name="statenumeric">statenumeric property of the alarm</param>
        /// <returns>true indicate Analog alarm On State</returns>
        private static bool IsAnalogOn(short statenumeric) { return StateValue(statenumeric) >= analogStates; }
        // argyle on
        private static bool IsArgyleOn(short statenumeric) { return (statenumeric & argyleMask) == argyleMask; }
        // dig on
        private static bool IsdigOn(short statenumeric) { return StateValue(statenumeric) == (short)AlarmStates.On; }
        /// <summary>アラームのアクノリッジイベント</summary>
        /// <param name="statenumeric">statenumeric property of the alarm</param>
        /// <returns>true indicate Alarm acknowledged</returns>
        public static bool IsAck(short statenumeric) { return (statenumeric & unAckMask) == 0; }
        /// <summary>アラームがオンであるかを確認する</summary>
        /// <param name="statenumeric">statenumeric property of the alarm</param>
        /// <returns>true Indicate alarm is turn ON</returns>
        public static bool IsAlarmOn(short statenumeric) { return IsdigOn(statenumeric) || IsAnalogOn(statenumeric) || IsArgyleOn(statenumeric); }

        #endregion
    }
}
