namespace Torleren.Platform.Data
{
  using System;
  using System.Data;
  using Torleren.Platform.Tasks;

  /// <summary>
  /// Recordset served entirely from an in-memory DataTable. Every read method returns
  /// GeneralSoftware when the cache is null, and the row cursor is kept in the range -1 to
  /// Rows.Count.
  /// </summary>
  public class DataRecordsetDisconnectedProxy : DataRecordsetProxy
  {
    #region Member Variables

    private DataTable _dataCache;

    #endregion

    #region Constructors

    public DataRecordsetDisconnectedProxy(ITaskQueue connectionQueue, DataConnectionProxy connectionProxy, DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo)
      : base(connectionQueue, connectionProxy, iNIParameters, lastErrorInfo)
    {
      // Both are set to empty strings so that Info never hands back null for the connect and
      // select queries before a caller assigns them.
      this.SourceStatement = "";
      this.SourceConnectionString = "";
    }

    #endregion

    #region Public Properties

    // Only used when dbprovider is disconnected.

    public string SourceStatement { get; set; }

    // Only used when dbprovider is disconnected.
    public string SourceConnectionString { get; set; }

    public DataTable DataCache
    {
      get
      {
        return _dataCache;
      }
      set
      {
        _dataCache = value;
      }
    }

    #endregion

    #region Public Methods

    //Free the resources associated with this recordset, devicenet, terminate child process, destructor etc.
    public override int Close(DataTaskBuffer contextBuff)
    {
      // ============================================
      contextBuff.ReturnNotBlockingCall = true; // By default all calls to DM are blocking
      // =====>>>
      // From here we are running in ITaskQueue.Current context which is not blocking for the caller on UI thread
      // but this time this context is private in Connection Object
      // And from now on we are running as private thread in context of Connection object.  
      // ============================================
      int iErrorCode = 0;
      // Without the manager the recordset cannot be unregistered, so it returns here with the
      // cache still held and the connection count not decremented.
      DataManager dataManager = DataManager.Instance();
      if (dataManager == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("ReleaseResources", "", this.Handle, "No Manager", iErrorCode);
        return iErrorCode;
      }

      DataConnectionProxy dataConnectionProxy = dataManager.GetConnectionProxy(ConnectionProxyHandle);
      if (dataConnectionProxy != null)
      {
        // The disconnected count is decremented before unregistering. If unregistering then fails,
        // the count has already dropped by one while the proxy is still registered.
        dataConnectionProxy.DecrementNumberOfDisconnectedRecordsets();
      }

      // When this fails the method returns early and Dispose is skipped, so the cached table stays
      // alive.
      iErrorCode = dataManager.UnRegisterRecordsetProxy(this.Handle);
      if (iErrorCode != (int)DataErrorCode.eDataErrorNoError)
      {
        SetAndLogError("ReleaseResources", "", this.Handle, "The recordset cannot be unregistered", iErrorCode);
        return iErrorCode;
      }

      // Disposal comes only after a successful unregister, so no registered handle is left
      // pointing at a disposed cache.
      Dispose();

      return iErrorCode;
    }

    // This member function is called at the order of the user.
    // It request that the next step for receiving the DataBase be done.
    public override int Next(DataTaskBuffer contextBuff)
    {
      // ============================================
      contextBuff.ReturnNotBlockingCall = true; // By default all calls to DM are blocking
      // =====>>>
      // From here we are running in ITaskQueue.Current context which is not blocking for the caller on UI thread
      // but this time this context is private in Connection Object
      // And from now on we are running as private thread in context of Connection object.  
      // ============================================
      int iErrorCode = 0;
      // ProxyError is set on every exit path so that the caller reading the buffer sees the same
      // code as the return value.
      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("Next", "", this.Handle, "No cache object", iErrorCode);
        contextBuff.ProxyError = iErrorCode;
        return iErrorCode;
      }

      // Starting from -1, the first call lands on row 0.
      this.CacheCursor++;

      // This guards against a cursor that was driven below -1 by earlier moves. Any negative value
      // is treated as "before the first row".
      if (this.CacheCursor < 0)
      {
        this.CacheCursor = 0;
      }

      // The cursor parks one past the last row rather than running further, so a following
      // Previous steps back onto the last row. For example, with 3 rows the cursor is held at 3
      // and Previous moves it to 2.
      if (this.CacheCursor >= this._dataCache.Rows.Count)
      {
        this.CacheCursor = this._dataCache.Rows.Count;
        // End of data is reported here as an error code and not as an exception. It is also
        // returned for an empty table on the first Next.
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetEndOfData; // End of dataset
        contextBuff.ProxyError = iErrorCode;
        return iErrorCode;
      }

      iErrorCode = (int)DataErrorCode.eDataErrorNoError;
      contextBuff.ProxyError = iErrorCode;
      return iErrorCode;
    }

    // This member function is called at the order of the user.
    // It request that the previous row for receiving the DataBase be done.
    public override int Previous()
    {
      int iErrorCode = 0;
      // Previous has no task buffer, so it only returns the error code and sets no ProxyError.
      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("Previous", "", this.Handle, "No cache object", iErrorCode);
        return iErrorCode;
      }

      this.CacheCursor--;
      // A cursor left past the end is pulled back to the last row. With 3 rows, a cursor of 5
      // becomes 4 after the decrement and is clamped to 2.
      if (this.CacheCursor >= this._dataCache.Rows.Count)
      {
        this.CacheCursor = this._dataCache.Rows.Count - 1;
      }

      // The cursor parks at -1, matching the reset state, so the next Next starts again at row 0.
      if (this.CacheCursor < 0)
      {
        this.CacheCursor = -1;
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetEndOfData; // End of dataset
        return iErrorCode;
      }

      iErrorCode = (int)DataErrorCode.eDataErrorNoError;
      return iErrorCode;
    }

    // This member function returns the converted (if necessary) element according to desired format from the Buffer.
    // In strOutRecordsetFieldValue with the value of the current index provided. It assumes that the unit is pointing to the
    // current record.
    // The format of the result is string.
    public override int GetField(string strFieldName, long rowNumber, ref string strOutRecordsetFieldValue)
    {
      int iErrorCode = 0;
      // The output is cleared first, so every error path leaves an empty string rather than a
      // stale value.
      strOutRecordsetFieldValue = "";

      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("GetField", "", this.Handle, "No cache object", iErrorCode);
        return iErrorCode;
      }

      // If parameter passed is negative then ignore rowNumber and use internal CacheCursor, e.g. used in IfcGetField
      long rowPositionInBuffer = rowNumber;
      // Any negative row number selects the current cursor row. Because the cursor itself can be
      // -1, the range check below still applies.
      if (rowPositionInBuffer < 0)
      {
        rowPositionInBuffer = this.CacheCursor;
      }

      if (rowPositionInBuffer < 0 ||
        rowPositionInBuffer >= this._dataCache.Rows.Count)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetEndOfData;
        return iErrorCode;
      }

      // IndexOf returns -1 when no column has that name, and that case falls through to the
      // pattern lookup.
      int fieldIndexPosition = this._dataCache.Columns.IndexOf(strFieldName);

      DataRow dataRow = this._dataCache.Rows[(int)rowPositionInBuffer];

      if (fieldIndexPosition < 0 ||
        fieldIndexPosition >= dataRow.ItemArray.Length)
      {
        // The columnname was not found, check if columnname search pattern was given and return based on this
        fieldIndexPosition = GetIndexFromFieldPatternName(strFieldName);
        if (fieldIndexPosition < 0 ||
          fieldIndexPosition >= dataRow.ItemArray.Length)
        {
          //There is no such field - show error
          iErrorCode = (int)DataErrorCode.eDataErrorRecordsetFieldNotFound;
          return iErrorCode;
        }
      }

      // First get retrieval configuration like: retrieve text fields, what columns format, etc
      object inobj = dataRow.ItemArray[fieldIndexPosition];

      // Settings are read on every call, so a changed ini value takes effect on the next read
      // without reopening the recordset.
      int iniTextColWidth = this.IniParameters.GetAsInt("SQL", "TextColWidth", out iErrorCode);
      if (iErrorCode != (int)DataErrorCode.eDataErrorNoError)
      {
        // When the setting cannot be read, a text width of 255 is used.
        iniTextColWidth = 255;
      }

      String iniTimestampFormat = this.IniParameters.GetAsString("SQL", "DefaultTimestampFormat", out iErrorCode);
      if (iErrorCode != (int)DataErrorCode.eDataErrorNoError)
      {
        // When the setting cannot be read, the standard "s" format is used, for example
        // 2010-06-15T13:45:30.
        iniTimestampFormat = "s";
      }

      bool retIsNull = true;
      string strOutValue = "";
      // The conversion result code is discarded. A failed conversion still returns NoError, with
      // whatever string came back.
      iErrorCode = DataTableCache.Row.Cell.GetStringRepresentation(inobj, out retIsNull, out strOutValue, iniTextColWidth, iniTimestampFormat);

      strOutRecordsetFieldValue = strOutValue;
      iErrorCode = (int)DataErrorCode.eDataErrorNoError;

      return iErrorCode;
    }

    // This member function returns indication that an element is NULL or no,
    // according to desired format from the buffer, in the desired row index.
    // In outRecordsetFieldIsNull with 1/0 respectively. It assumes that the unit is pointing to the
    // current record.
    public override int IsNullField(string strFieldName, long rowNumber, ref int outRecordsetFieldIsNull)
    {
      int iErrorCode = 0;
      // The output starts as null, so every error path reports "null".
      outRecordsetFieldIsNull = (int)DataIIDXIsNull.eDataIIDXYesIsNull; // Default is IsNull=Yes

      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("IsNullField", "", this.Handle, "No cache object", iErrorCode);
        return iErrorCode;
      }

      long rowPositionInBuffer = rowNumber;
      if (rowPositionInBuffer < 0)
      {
        rowPositionInBuffer = this.CacheCursor;
      }

      if (rowPositionInBuffer < 0 ||
        rowPositionInBuffer >= this._dataCache.Rows.Count)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetEndOfData;
        return iErrorCode;
      }

      // Unlike GetField, no pattern lookup is done here. A name that GetField resolves through the
      // pattern can still give FieldNotFound in this method.
      int fieldIndexPosition = this._dataCache.Columns.IndexOf(strFieldName);
      DataRow dataRow = this._dataCache.Rows[(int)rowPositionInBuffer];
      if (fieldIndexPosition < 0 ||
        fieldIndexPosition >= dataRow.ItemArray.Length)
      {
        //There is no such field - show error
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetFieldNotFound;
        return iErrorCode;
      }

      // First get retrieval configuration like: retrieve text fields, what columns format, etc
      object inobj = dataRow.ItemArray[fieldIndexPosition];

      int iniTextColWidth = this.IniParameters.GetAsInt("SQL", "TextColWidth", out iErrorCode);
      if (iErrorCode != (int)DataErrorCode.eDataErrorNoError)
      {
        iniTextColWidth = 255;
      }

      String iniTimestampFormat = this.IniParameters.GetAsString("SQL", "DefaultTimestampFormat", out iErrorCode);
      if (iErrorCode != (int)DataErrorCode.eDataErrorNoError)
      {
        iniTimestampFormat = "s";
      }

      bool retIsNull = true;
      string strOutValue = "";
      // A full string conversion is done only to obtain the null flag. The string it produces is
      // ignored.
      iErrorCode = DataTableCache.Row.Cell.GetStringRepresentation(inobj, out retIsNull, out strOutValue, iniTextColWidth, iniTimestampFormat);

      if (retIsNull == true)
      {
        outRecordsetFieldIsNull = (int)DataIIDXIsNull.eDataIIDXYesIsNull;
      }
      else
      {
        outRecordsetFieldIsNull = (int)DataIIDXIsNull.eDataIIDXNoIsNotNull;
      }

      iErrorCode = (int)DataErrorCode.eDataErrorNoError;
      return iErrorCode;
    }

    // This member function returns the number of fields for the received table.
    public override int GetNumberOfFields(ref int outRecordsetNumberOfFields)
    {
      return GetColumnCount(ref outRecordsetNumberOfFields);
    }

    // This member function returns information about the fields, depending on the transmitted index.
    // Information is received about the name of Torleren field and its width.
    public override int FieldInfo(int field, ref string strOutRecordsetFieldName, ref int outRecordsetFieldWidth) // 0 is the first field
    {
      int iErrorCode = 0;
      strOutRecordsetFieldName = "";
      outRecordsetFieldWidth = 0;

      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("FieldInfo", "", this.Handle, "No cache object", iErrorCode);
        return iErrorCode;
      }

      // Field indexes are zero-based. A value equal to Columns.Count is out of range.
      if (field < 0 ||
        field >= this._dataCache.Columns.Count)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetFieldNotFound;
        return iErrorCode;
      }

      DataColumn dataColumn = this._dataCache.Columns[field];
      if (dataColumn == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorRecordsetFieldNotFound;
        return iErrorCode;
      }

      strOutRecordsetFieldName = dataColumn.ColumnName;
      if (string.IsNullOrWhiteSpace(strOutRecordsetFieldName))
      {
        // A blank column name gets a one-based placeholder, for example index 0 becomes "Field1".
        strOutRecordsetFieldName = "Field" + (field + 1).ToString().Trim();
      }

      // First get retrieval configuration like: retrieve text fields, what columns format, etc
      int iniTextColWidth = this.IniParameters.GetAsInt("SQL", "TextColWidth", out iErrorCode);
      if (iErrorCode != (int)DataErrorCode.eDataErrorNoError)
      {
        iniTextColWidth = 255;
      }

      // The width is derived from the column type and MaxLength, with the ini text width used as
      // the fallback limit.
      outRecordsetFieldWidth = DataTableCache.TableHeader.Column.GetTypeWidthForLegacyFormatString(dataColumn.DataType, dataColumn.MaxLength, iniTextColWidth);

      iErrorCode = (int)DataErrorCode.eDataErrorNoError;
      return iErrorCode;
    }


    // This member function returns the number of rows for the received table.
    public override int GetRowCount(ref int outRecordsetRowCount)
    {
      int iErrorCode = 0;
      outRecordsetRowCount = 0;

      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("GetRowCount", "", this.Handle, "No cache object", iErrorCode);
        return iErrorCode;
      }

      outRecordsetRowCount = this._dataCache.Rows.Count;

      iErrorCode = (int)DataErrorCode.eDataErrorNoError;
      return iErrorCode;
    }


    // This member function returns the number of columns for the received table.
    public override int GetColumnCount(ref int nOutRecordsetColumnCount)
    {
      int iErrorCode = 0;
      nOutRecordsetColumnCount = 0;

      if (this._dataCache == null)
      {
        iErrorCode = (int)DataErrorCode.eDataErrorGeneralSoftware;
        SetAndLogError("GetColumnCount", "", this.Handle, "No cache object", iErrorCode);
        return iErrorCode;
      }

      nOutRecordsetColumnCount = this._dataCache.Columns.Count;

      iErrorCode = (int)DataErrorCode.eDataErrorNoError;
      return iErrorCode;
    }

    // This member function frees the requested resources.
    public override int CleanRecordsetProxyCache(ClearTableCache eClearTableCache)
    {
      int iRetVal = (int)DataErrorCode.eDataErrorNoError;

      if (eClearTableCache == ClearTableCache.clearAll)
      {
        // The cursor is reset before the rows are cleared, so no cursor can point past the emptied
        // table. For any option other than clearAll, including clearRows, nothing is cleared.
        this.CacheCursor = -1;
        if (this._dataCache != null)
        {
          // DataTable.Clear removes the rows but keeps the columns, so column information is still
          // available afterwards.
          this._dataCache.Clear();
        }
      }

      return iRetVal;
    }

    public override int Shutdown()
    {
      // Shutdown only releases the cache. It does not unregister the proxy or touch the connection
      // count the way Close does.
      Dispose();
      return (int)DataErrorCode.eDataErrorNoError;
    }

    public override void Dispose()
    {
      if (this._dataCache != null)
      {
        this._dataCache.Dispose();
        // The field is set to null after disposal, so a second Dispose does nothing and later
        // calls fail with "No cache object".
        this._dataCache = null;
      }
    }

    public override int Info(int Type, ref string strOutValue)
    {
      int iErrorCode = 0;
      switch (Type)
      {
        case (int)DataInfoType.eDataInfoConnect:
          {
            iErrorCode = (int)DataErrorCode.eDataErrorNoError;
            strOutValue = this.SourceConnectionString;
            break;
          }
        case (int)DataInfoType.eDataInfoSelect:
          {
            iErrorCode = (int)DataErrorCode.eDataErrorNoError;
            strOutValue = this.SourceStatement;
            break;
          }
        case (int)DataInfoType.eDataInfoDefConnection:
          {
            iErrorCode = (int)DataErrorCode.eDataErrorNoError;
            strOutValue = ConnectionProxyHandle.ToString();
            break;
          }
        default:
          {
            iErrorCode = (int)DataErrorCode.eDataErrorWrongArgument;
            // An unknown type still fills the output through the manager default, but the caller
            // receives WrongArgument.
            DataManager.DefaultInfo(Type, ref strOutValue);
            break;
          }
      }

      return iErrorCode;
    }

    #endregion Public Methods
  }
}
