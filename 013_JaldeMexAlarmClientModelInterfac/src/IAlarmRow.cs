/*
 * A read-only view of one alarm record. Its common columns are typed properties, and any other
 * column is reached by name through FieldValue. GetCustom and GetStateDesc reach numbered custom
 * fields and state descriptions by index. FieldsCount and Fields describe which columns the row
 * holds.
 */
using System;
using System.Collections.ObjectModel;


namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmRow
    {
        // Internals
        int FieldsCount { get; }
        ReadOnlyCollection<string> Fields { get; }

        // sh_Status table columns
        bool Acknowledged { get; }
        bool Active { get; }

        /// <summary>
        /// Times here are DateTime values, unlike the DateTimeOffset of IAlarmCommand.Time, so
        /// passing one on needs a conversion.
        /// </summary>
        DateTime ActiveTime { get; }
        DateTime AckTime { get; }
        DateTime OffTime { get; }

        int DeltaTime { get; }

        int SupressionLevel { get; }
        int SupressionGroup { get; }
        bool Enabled { get; }
        string AlarmComment { get; }

        int Area { get; }                           
        int Category { get; }
        string Classification { get; }
        int Priority { get; }
        string Cluster { get; }
        string Comment { get; }
        string GetCustom(int index);
        int Delay { get; }
        string Description { get; }
        string Equipment { get; }

        string Item { get; }

        string Help { get; }
        string Message { get; }
        string Name { get; }
        string Paging { get; }
        string PagingGroup { get; }
        short Privilege { get; }
        DateTime ReceiptTime { get; }
        int RecNo { get; }

        string RecordId { get; }

        /// <summary>
        /// An int here, while IAlarmCommand.SummaryId and Delete take a long, so passing this value
        /// on only widens it.
        /// </summary>
        int SummaryId { get; }

        int CommentNo { get; }
        DateTime RecordTime { get; }

        string Source { get; }

        string State { get; }       // State descriptions for not Multistate alarms

        string StateDesc { get; }

        string OldStateDesc { get; }

        string LogState { get; }

        short AcqError { get; }

        string GetStateDesc(int index);

        string Tag { get; }

        string TagEx { get; }

        string UserLocation { get; }

        string UserName { get; }

        string FullName { get; }                // Full user name:  Surname (Firstname)
        /// <summary>
        /// The limit thresholds are floats, while their delay counterparts below are ints.
        /// </summary>
        float Low { get; }

        float LowLow { get; }

        float High { get; }

        float HighHigh { get; }

        float Deviation { get; }

        int LowDelay { get; }

        int LowLowDelay { get; }

        int HighDelay { get; }

        int HighHighDelay { get; }

        int DeviationDelay { get; }

        float Rate { get; }

        float Deadband { get; }

        float Value { get; }

        float SetPoint { get; }

        int ValueFormat { get; }

        bool Historian { get; }

        /// <summary>
        /// A string, distinct from the AlarmType enum. TypeNum is a short, the same underlying type
        /// as that enum.
        /// </summary>
        string AlarmType { get; }

        short TypeNum { get; }
        
        /// <summary>
        /// Summary state, alarm state and quality each come in a numeric and a text form as
        /// separate members.
        /// </summary>
        short SumStateNumeric { get; }

        string SumState { get; }

        short StateNumeric { get; }

        uint QualityNumeric { get; }

        string TimestampQuality { get; }

        string UserDesc { get; }

        string NativeComment { get; } // SOE comment

        /// <summary>
        /// A generic lookup by column name for fields without a property; the second overload also
        /// takes a default value of the same type.
        /// </summary>
        T FieldValue<T>(string columnName);

        T FieldValue<T>(string columnName, T defaultvalue);
    }
}
