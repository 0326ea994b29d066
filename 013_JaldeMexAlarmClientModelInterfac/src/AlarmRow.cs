/*
 * Wraps one ADO.NET DataRow, passed in directly or through a DataRowView, and exposes its columns
 * as typed alarm properties. Each property reads a fixed upper-case column name through the
 * private static FieldValue helper. That helper returns a fallback when there is no row, the
 * column is absent, the value is DBNull, or conversion overflows. The public FieldValue overloads
 * read columns that no property covers, with default(T) or a caller-chosen fallback. A few
 * properties reshape the raw value: Paging becomes "0" or "1", Historian becomes a nonzero test,
 * and Enabled is the negation of DISABLED.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Data;
  using System.Globalization;
  using System.Linq;

  /// <summary>
  /// Generic wrapper for alarm record representation
  /// </summary>
  public class AlarmRow : IAlarmRow
  {
    /// <summary>
    /// Row (record) containing alarm data
    /// </summary>
    private DataRow _row;
    #region Constructors

    /// <summary>
    /// Constructs generic wrapper for alarm record
    /// </summary>
    /// <param name="record">Alarm record instance</param>
    public AlarmRow(Object record)
    {
      // Any other record type, or null, fails both casts and leaves _row null. Every property then
      // returns its type's default and FieldsCount returns -1.
      var rowRef = record as DataRow;
      if (rowRef != null)
      {
        _row = rowRef;
        return;
      }

      var rowView = record as DataRowView;
      if (rowView != null)
      {
        // Reads go to the view's underlying row, so the same FieldValue path serves both input
        // kinds.
        _row = rowView.Row;
      }
    }

    #endregion Constructors

    #region Properties
    /// <summary>
    /// Returns count of fields
    /// </summary>
    public int FieldsCount
    {
      get
      {
        if (_row == null)
        {
          // -1 tells "no row" apart from a table that has zero columns.
          return -1;
        }

        return _row.Table.Columns.Count;
      }
    }

    /// <summary>
    /// Returns list of fields names implemented for alarm record
    /// </summary>
    public ReadOnlyCollection<string> Fields
    {
      get
      {
        var list = new List<string>();
        if (_row != null)
        {
          // Names are upper-cased with the current culture, so a column "recno" is listed as
          // "RECNO". A new list is built on each call, so a returned collection does not follow
          // later schema changes.
          list.AddRange(_row.Table.Columns.Cast<DataColumn>().Select(column => column.ColumnName.ToUpper()));
        }

        // With no row this is an empty read-only list, not null.
        return list.AsReadOnly();
      }
    }

    #region IAlarmRecord Members
    /// <summary>
    /// Like the other typed properties, a missing RECNO column or DBNull gives 0 rather than an
    /// exception. A value that fails to convert for a reason other than overflow, such as a
    /// non-numeric string, still throws from Convert.ChangeType.
    /// </summary>
    public int RecNo
    {
      get
      {
        return FieldValue<int>(_row, "RECNO");
      }
    }

    public string RecordId
    {
      get
      {
        return FieldValue<string>(_row, "RECORDID");
      }
    }

    public int SummaryId
    {
      get
      {
        return FieldValue<int>(_row, "SUMMARYID");
      }
    }

    public int CommentNo
    {
      get
      {
        return FieldValue<int>(_row, "COMMENTNO");
      }
    }

    /// <summary>
    /// A missing or null time column gives default(DateTime), which is DateTime.MinValue, not the
    /// current time.
    /// </summary>
    public DateTime RecordTime
    {
      get
      {
        return FieldValue<DateTime>(_row, "RECORDTIME");
      }
    }

    public DateTime ReceiptTime
    {
      get
      {
        return FieldValue<DateTime>(_row, "RECEIPTTIME");
      }
    }

    public DateTime ActiveTime
    {
      get
      {
        return FieldValue<DateTime>(_row, "ACTIVETIME");
      }
    }

    public DateTime AckTime
    {
      get
      {
        return FieldValue<DateTime>(_row, "ACKTIME");
      }
    }

    public DateTime OffTime
    {
      get
      {
        return FieldValue<DateTime>(_row, "OFFTIME");
      }
    }

    public int DeltaTime
    {
      get
      {
        return FieldValue<int>(_row, "DELTATIME");
      }
    }

    public string Source
    {
      get
      {
        return FieldValue<string>(_row, "SOURCE");
      }
    }

    public string Tag
    {
      get
      {
        return FieldValue<string>(_row, "TAG");
      }
    }

    public string TagEx
    {
      get
      {
        return FieldValue<string>(_row, "TAGEX");
      }
    }

    public string Equipment
    {
      get
      {
        return FieldValue<string>(_row, "EQUIPMENT");
      }
    }

    public string Item
    {
      get
      {
        return FieldValue<string>(_row, "ITEM");
      }
    }

    public string Message
    {
      get
      {
        return FieldValue<string>(_row, "MESSAGE");
      }
    }

    public string Description
    {
      get
      {
        return FieldValue<string>(_row, "DESCRIPTION");
      }
    }

    public string Name
    {
      get
      {
        return FieldValue<string>(_row, "NAME");
      }
    }

    public string Comment
    {
      get
      {
        return FieldValue<string>(_row, "COMMENT");
      }
    }

    public string State
    {
      get
      {
        return FieldValue<string>(_row, "STATE");
      }
    }

    public string OldStateDesc
    {
      get
      {
        return FieldValue<string>(_row, "OLDSTATEDESC");
      }
    }

    public string LogState
    {
      get
      {
        return FieldValue<string>(_row, "LOGSTATE");
      }
    }

    public string StateDesc
    {
      get
      {
        return FieldValue<string>(_row, "STATEDESC");
      }
    }

    public string GetStateDesc(int index)
    {
      // No offset is applied: index 2 reads column STATEDESC2. Invariant culture keeps the digits
      // in the name culture-independent.
      return FieldValue<string>(_row, "STATEDESC" + index.ToString(CultureInfo.InvariantCulture));
    }

    public string UserName
    {
      get
      {
        return FieldValue<string>(_row, "USERNAME");
      }
    }

    public string UserLocation
    {
      get
      {
        return FieldValue<string>(_row, "USERLOCATION");
      }
    }

    public string AlarmComment
    {
      get
      {
        // Reads ALMCOMMENT, a separate column from COMMENT, which the Comment property reads.
        return FieldValue<string>(_row, "ALMCOMMENT");
      }
    }

    public short AcqError
    {
      get
      {
        return FieldValue<short>(_row, "ACQERROR");
      }
    }

    public int Area
    {
      get
      {
        return FieldValue<int>(_row, "AREA");
      }
    }

    public int Category
    {
      get
      {
        return FieldValue<int>(_row, "CATEGORY");
      }
    }

    public string Classification
    {
      get
      {
        return FieldValue<string>(_row, "CLASSIFICATION");
      }
    }

    public int Priority
    {
      get
      {
        return FieldValue<int>(_row, "PRIORITY");
      }
    }

    public short Privilege
    {
      get
      {
        return FieldValue<short>(_row, "PRIVILEGE");
      }
    }

    public string Help
    {
      get
      {
        return FieldValue<string>(_row, "HELP");
      }
    }

    public string Paging
    {
      get
      {
        // A numeric column also converts: a stored 1 becomes true, then "1". A missing or null
        // PAGING gives false, hence "0".
        var paging = FieldValue<bool>(_row, "PAGING");
        return !paging ? "0" : "1";
      }
    }

    public string PagingGroup
    {
      get
      {
        return FieldValue<string>(_row, "PAGINGGROUP");
      }
    }

    public int Delay
    {
      get
      {
        return FieldValue<int>(_row, "DELAY");
      }
    }

    public string Cluster
    {
      get
      {
        return FieldValue<string>(_row, "CLUSTER");
      }
    }

    public string GetCustom(int index)
    {
      // The index is zero-based against one-based column names: index 0 reads CUSTOM1 and index 7
      // reads CUSTOM8.
      return FieldValue<string>(_row, "CUSTOM" + (index + 1).ToString(CultureInfo.InvariantCulture));
    }

    public float Low
    {
      get
      {
        return FieldValue<float>(_row, "LOW");
      }
    }

    public float LowLow
    {
      get
      {
        return FieldValue<float>(_row, "LOWLOW");
      }
    }

    public float High
    {
      get
      {
        return FieldValue<float>(_row, "HIGH");
      }
    }

    public float HighHigh
    {
      get
      {
        return FieldValue<float>(_row, "HIGHHIGH");
      }
    }

    public float Deviation
    {
      get
      {
        return FieldValue<float>(_row, "DEVIATION");
      }
    }

    public int LowDelay
    {
      get
      {
        return FieldValue<int>(_row, "LOWDELAY");
      }
    }

    public int LowLowDelay
    {
      get
      {
        return FieldValue<int>(_row, "LOWLOWDELAY");
      }
    }

    public int HighDelay
    {
      get
      {
        return FieldValue<int>(_row, "HIGHDELAY");
      }
    }

    public int HighHighDelay
    {
      get
      {
        return FieldValue<int>(_row, "HIGHHIGHDELAY");
      }
    }

    public int DeviationDelay
    {
      get
      {
        return FieldValue<int>(_row, "DEVIATIONDELAY");
      }
    }

    public float Rate
    {
      get
      {
        return FieldValue<float>(_row, "RATE");
      }
    }

    public float Deadband
    {
      get
      {
        return FieldValue<float>(_row, "DEADBAND");
      }
    }

    public float Value
    {
      get
      {
        return FieldValue<float>(_row, "VALUE");
      }
    }

    public float SetPoint
    {
      get
      {
        return FieldValue<float>(_row, "SETPOINT");
      }
    }

    public int ValueFormat
    {
      get
      {
        // The property name differs from its column: it reads FORMAT.
        return FieldValue<int>(_row, "FORMAT");
      }
    }

    public bool Acknowledged
    {
      get
      {
        return FieldValue<bool>(_row, "ACKNOWLEDGED");
      }
    }

    public bool Historian
    {
      get
      {
        var historian = FieldValue<short>(_row, "HISTORIAN");
        // Any nonzero short, such as 1 or -1, counts as true. A missing HISTORIAN column gives 0,
        // hence false.
        return historian != 0;
      }
    }

    public bool Active
    {
      get
      {
        return FieldValue<bool>(_row, "ACTIVE");
      }
    }

    public bool Enabled
    {
      get
      {
        // Because a missing DISABLED column defaults to false, a row without that column reports
        // Enabled as true.
        return !FieldValue<bool>(_row, "DISABLED");
      }
    }

    public string AlarmType
    {
      get
      {
        return FieldValue<string>(_row, "ALARMTYPE");
      }
    }

    public short TypeNum
    {
      get
      {
        return FieldValue<short>(_row, "TYPENUM");
      }
    }

    public short SumStateNumeric
    {
      get
      {
       return FieldValue<short>(_row, "SUMSTATENUMERIC");
      }
    }

    public string SumState
    {
      get
      {
        return FieldValue<string>(_row, "SUMSTATE");
      }
    }

    public short StateNumeric
    {
      get
      {
        return FieldValue<short>(_row, "STATENUMERIC");
      }
    }

    public short StateBits
    {
      get
      {
        return FieldValue<short>(_row, "STATEBITS");
      }
    }

    public bool IsAlarmState
    {
      get
      {
        return FieldValue<bool>(_row, "ISALARMSTATE");
      }
    }

    public uint QualityNumeric
    {
      get
      {
        // A negative stored value such as -1 overflows in Convert.ChangeType. That exception is
        // caught below, so the property returns 0.
        return FieldValue<uint>(_row, "QUALITYNUMERIC");
      }
    }

    public string TimestampQuality
    {
      get
      {
        return FieldValue<string>(_row, "TIMESTAMPQUALITY");
      }
    }

    public int SupressionLevel
    {
      get
      {
        return FieldValue<int>(_row, "SUPRESSIONLEVEL");
      }
    }

    public int SupressionGroup
    {
      get
      {
        return FieldValue<int>(_row, "SUPRESSIONGROUP");
      }
    }

    public string FullName
    {
      get
      {
        return FieldValue<string>(_row, "FULLNAME");
      }
    }
    public string UserDesc
    {
      get
      {
        return FieldValue<string>(_row, "USERDESC");
      }
    }

    public string NativeComment
    {
      get {
        // The column name keeps its underscore: NATIVE_COMMENT.
        return FieldValue<string>(_row, "NATIVE_COMMENT");
      }
    }

    #endregion IAlarmRecord Members
    #endregion Properties

    #region Methods

    /// <summary>
    /// The field value.
    /// </summary>
    /// <param name="columnName">
    /// The is the name of field in alarm record
    /// </param>
    /// <typeparam name="T">
    /// Is the type <T> of FieldValue.T is always assigned to a <T> object.
    /// </typeparam>
    /// <returns>
    /// Returns FIeldValue of <T> type
    /// </returns>
    public T FieldValue<T>(string columnName)
    {
      // Falls back to default(T), so a caller cannot tell a missing column from a stored 0, null
      // or false.
      return FieldValue<T>(_row, columnName);
    }

    /// <summary>
    /// The field value.
    /// </summary>
    /// <param name="columnName">
    /// The is the name of field in alarm record
    /// </param>
    /// <param name="defaultvalue">
    /// The default value of <paramref name="columnName"/> of <T> type
    /// </param>
    /// <typeparam name="T">
    /// Is the type <T> of FieldValue.T is always assigned to a <T> object.
    /// </typeparam>
    /// <returns>
    /// Returns FIeldValue of <T> type
    /// </returns>
    public T FieldValue<T>(string columnName, T defaultvalue)
    {
      // The caller picks the fallback: FieldValue("PRIORITY", -1) returns -1 when the column is
      // absent, null or overflowing.
      return FieldValue<T>(_row, columnName, defaultvalue);
    }

    #region Private Helpers

    /// <summary>
    /// Gets FieldValue from data record
    /// </summary>
    /// <param name="record">
    /// Specifies the data row holding the alarm record
    /// </param>
    /// <param name="columnName">
    /// Sspecifies the name of field (column) in alarm record
    /// </param>
    /// <typeparam name="T">
    /// Specifies the Data type
    /// </typeparam>
    /// <returns>
    /// Return FieldValue<T>
    /// </returns>
    private static T FieldValue<T>(DataRow record, string columnName)
    {
      // Every property goes through this overload, so all of them fall back to default(T).
      return FieldValue<T>(record, columnName, default(T));
    }

    /// <summary>
    /// Gets FieldValue from data record
    /// </summary>
    /// <param name="record">
    /// Specifies the data row holding the alarm record
    /// </param>
    /// <param name="columnName">
    /// Sspecifies the name of field (column) in alarm record
    /// </param>
    /// <param name="defaultValue">
    /// Specifies the deafult value of the record
    /// </param>
    /// <typeparam name="T">
    /// Specifies the Data type
    /// </typeparam>
    /// <returns>
    /// Return FieldValue<T>
    /// </returns>
    private static T FieldValue<T>(DataRow record, string columnName, T defaultValue)
    {
      if (record == null)
      {
        // Covers wrappers built from an unsupported record.
        return defaultValue;
      }

      object value = null;
      // Checking first avoids the exception the DataRow indexer throws for an unknown column name.
      if (record.Table.Columns.Contains(columnName))
      {
        value = record[columnName];
      }

      // A database null arrives from the indexer as DBNull.Value, not as null, so both are tested.
      if (value == null || value == DBNull.Value)
      {
        return defaultValue;
      }

      try
      {
        // Invariant culture makes string parsing independent of the machine: "1.5" converts to
        // float 1.5 even where the comma is the decimal separator. A long of 5000000000 read as
        // int overflows and takes the catch below.
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
      }
      catch (OverflowException)
      {
        // Only overflow is absorbed. FormatException and InvalidCastException from an incompatible
        // stored value reach the caller.
        return defaultValue;
      }
    }

    #endregion Private Helpers
    #endregion Methods
  }
}
