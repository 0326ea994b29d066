/*
 * Client-side proxy for a forward-only connected recordset: it keeps a row cache keyed by row
 * number and a cursor into that cache. A Next call is answered from the cache when the following
 * row is already there; otherwise it queues a Next task on the paired DataRecordsetConnected,
 * which reads up to three rows from the live reader. When that task completes, the callback
 * pre-actions merge the returned rows into the cache and either advance the cursor or report end
 * of dataset. Field reads use only the row under the cursor and format its cells with the INI text
 * width and timestamp settings, falling back to legacy defaults. Close and SQLEnd also go through
 * the task queue, and Dispose drops the cache.
 */
namespace Torleren.Platform.Data
{
	#region Using Directives
	using System;
	using Torleren.Platform.Tasks;
    using System.Data.Common;
    #endregion

    /// <summary>
    /// DataRecordsetConnectedProxy class is used mainly to handle a client referece to actual ITransquery object that provides
    /// particular recordset funcitons.
    /// </summary>
    public class DataRecordsetConnectedProxy : DataRecordsetProxy
    {
        /// <summary>The cache key of a recordset's first row.</summary>
        public const long FirstRow = 0;

        #region constructor

        public DataRecordsetConnectedProxy(ITaskQueue connectionQueue, DataConnectionProxy connectionProxy, DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo)
            : base(connectionQueue, connectionProxy, iNIParameters, lastErrorInfo)
        {
            // The recordset gets this proxy as its owner and shares the connection's queue, so its
            // Close and Next tasks run on the same queue as other work for this connection.
            _recordset = new DataRecordsetConnected(connectionProxy.Connection, this, iNIParameters, LastErrorInfo, ConnectionQueue);
            // The handle starts at -1 and is copied to the recordset so both sides hold the same
            // value.
            Handle = -1;
            _recordset.Handle = Handle;
            _recordset.ConnectionProxyHandle = connectionProxy.Handle;
            ConnectionProxy = connectionProxy;
        }

        #endregion constructor

		#region DataRecordsetProxy inherited methods

	
        /// <summary>
        /// Releases ITransQuery lock associated with the recordset
        /// </summary>
        /// <param name="contextBuff"></param>
        /// <returns></returns>
        public override int Close(DataTaskBuffer contextBuff)
        {
            // Close only queues the task; the reader is closed when the queue runs it, and the
            // result comes back through the callback in contextBuff.
            return EnqueueTask(contextBuff, _recordset.Close());
        }

        public override int Next(DataTaskBuffer contextBuff)
        {
            int error = ProxyError.CIE_OK;
            // _cacheCursor starts at -1, so the first call looks for row 0. For example, with rows
            // 0 to 2 cached and the cursor at 1, row 2 is served here with no task queued.
            long nextCacheCursor = _cacheCursor + 1;

            // Clamps any cursor below -1 so the lookup never starts before row 0.
            if (nextCacheCursor < 0) nextCacheCursor = 0;

            if (_dataCache.Rows.ContainsKey(nextCacheCursor))
            {
                _cacheCursor = nextCacheCursor;

                // Marks the call as answered at once, so the caller does not wait for a task
                // callback.
                contextBuff.ReturnNotBlockingCall = true;
                error = ProxyError.CIE_OK;
                contextBuff.ProxyError = error;
                // Only the device variant of Next also returns the current row as name/value
                // strings.
                if (contextBuff.FunctionName == Constants.FunctionName.SQLDeviceNext)
                    contextBuff.ReturnedFormatData = GetFormatData();

                return error;
            }

            // The row is not cached yet, so the recordset reads the next block. The cursor is
            // advanced later in ExecuteCiCodeCallbackPreActions, after the new rows are merged.
            return EnqueueTask(contextBuff, _recordset.Next());
        }

        public override int Previous()
        {
            // A connected recordset reads forward only, so moving back always fails and records an
            // error.
            int retVal = ProxyError.CIE_PROVIDER_ERROR;
            SetError("Previous", "", ConnectionProxyHandle, 
                "SQLPrev is not supported on connected recordsets", retVal);

            return retVal;
        }

        public override int GetField(string strFieldName, long rowNumber, ref string strOutRecordsetFieldValue)
        {
            strOutRecordsetFieldValue = "";
            
            int retVal = ProxyError.CIE_OK;
            // Only the current row can be read; any explicit row number of 0 or more is refused,
            // and the caller must pass a negative number.
            if (rowNumber >= 0)
            {
                retVal = ProxyError.CIE_FEATURE_NOT_SUPPORTED;

                strOutRecordsetFieldValue = "";
                return retVal;
            }

            //First we need find position of column in header in cache,
            long rowNumberUsed = _cacheCursor;
            // When the cursor is before the first row or past the cached rows, there is no current
            // row to read.
            if (rowNumberUsed < 0 || !_dataCache.Rows.ContainsKey(rowNumberUsed))
            {
                retVal = ProxyError.CIE_END_OF_DATASET;
                return retVal;
            }
            int columnNumber = -1;
            // Column names are matched without regard to case, and the first match in header order
            // wins.
            for (int i = 0; i < _dataCache.Header.Columns.Count; ++i)
            {
                if(String.Compare(strFieldName,_dataCache.Header.Columns[i].ColumnName, true) == 0)
                {
                    columnNumber = i;
                    break;
                }
            }

            DataTableCache.Row theRow = _dataCache.Rows[rowNumberUsed];


            // Will try to use index from the field name pattern (other wise legacy behaviour) 
            if (columnNumber < 0 || columnNumber >= theRow.Cells.Count)
            {
                // Falls back to names of the form FieldN, which map to index N-1, so "Field3"
                // reads cell 2. This matches the names FieldInfo makes up for columns that have no
                // name.
                columnNumber = GetIndexFromFieldPatternName(strFieldName);

                if (columnNumber < 0 || columnNumber >= theRow.Cells.Count)
                {
                    retVal = ProxyError.CIE_FIELD_NAME_UNDEFINED;

                    return retVal;
                }
               
            }
            object obj = theRow.Cells[columnNumber].Value;

            // retVal is reused here only to test the INI lookup; if the lookup fails, the legacy
            // width is used instead. The method's real result comes from GetStringRepresentation
            // below.
            int sqlTextColWidth = IniParameters.GetAsInt(DataIniParameters.GROUP_SQL,
                        DataIniParameters.PARAM_TEXT_COL_WIDTH, out retVal);
            if (retVal != ProxyError.CIE_OK)
                sqlTextColWidth = DataTableCache.TableHeader.Column.TypeCodeTextMaximalLegacyWidth;

            string defaultTimestampFormat = IniParameters.GetAsString(DataIniParameters.GROUP_SQL,
                DataIniParameters.PARAM_DEFAULT_TIMESTAMP_FORMAT, out retVal);
            if (retVal != ProxyError.CIE_OK)
                defaultTimestampFormat = DataTableCache.TableHeader.Column.DefaultTimestampLegacyFormat;


            bool IsNull=true;
            string outStr="";

            // The text width and timestamp format decide how the cell value is turned into a
            // string; the null flag is ignored here.
            retVal = DataTableCache.Row.Cell.GetStringRepresentation(obj, out IsNull, out outStr, 
                sqlTextColWidth,
                defaultTimestampFormat
                );
            strOutRecordsetFieldValue = outStr;
            return retVal;
        }

        public override int IsNullField(string strFieldName, long rowNumber, ref int nOutRecordsetFieldIsNull)
        {
            int retVal = ProxyError.CIE_OK;
            // Defaults to 1, so every early return reports the field as null.
            nOutRecordsetFieldIsNull = 1;

            if (rowNumber >= 0)
            {
                retVal = ProxyError.CIE_FEATURE_NOT_SUPPORTED;

                nOutRecordsetFieldIsNull = 1;

                return retVal;
            }

            long rowNumberUsed = _cacheCursor;
            if (rowNumberUsed < 0 || !_dataCache.Rows.ContainsKey(rowNumberUsed))
            {
                retVal = ProxyError.CIE_END_OF_DATASET;
                return retVal;
            }
            // Unlike GetField, there is no FieldN fallback here, so only real header names
            // resolve.
            int columnNumber = -1;
            for (int i = 0; i < _dataCache.Header.Columns.Count; ++i)
            {
                if (String.Compare(strFieldName, _dataCache.Header.Columns[i].ColumnName, true) == 0)
                {
                    columnNumber = i;
                    break;
                }
            }

            DataTableCache.Row theRow = _dataCache.Rows[rowNumberUsed];
            if (columnNumber < 0 || columnNumber >= theRow.Cells.Count)
            {
                retVal = ProxyError.CIE_FIELD_NAME_UNDEFINED;
                return retVal;
            }

            object obj = theRow.Cells[columnNumber].Value;

            // The width and format do not change the null flag, but GetStringRepresentation takes
            // them, so they are looked up the same way as in GetField.
            int sqlTextColWidth = IniParameters.GetAsInt(DataIniParameters.GROUP_SQL,
                        DataIniParameters.PARAM_TEXT_COL_WIDTH, out retVal);
            if (retVal != ProxyError.CIE_OK)
                sqlTextColWidth = DataTableCache.TableHeader.Column.TypeCodeTextMaximalLegacyWidth;

            string defaultTimestampFormat = IniParameters.GetAsString(DataIniParameters.GROUP_SQL,
                DataIniParameters.PARAM_DEFAULT_TIMESTAMP_FORMAT, out retVal);
            if (retVal != ProxyError.CIE_OK)
                defaultTimestampFormat = DataTableCache.TableHeader.Column.DefaultTimestampLegacyFormat;

            bool IsNull = true;
            string outStr = "";


            retVal = DataTableCache.Row.Cell.GetStringRepresentation(obj, out IsNull, out outStr,
                    sqlTextColWidth,
                    defaultTimestampFormat
                    );
            // Turns the bool from the cell conversion into the 1/0 integer that callers expect.
            if (IsNull) nOutRecordsetFieldIsNull = 1;
            else nOutRecordsetFieldIsNull = 0;
            return retVal;
        }

        /// <summary>
        /// Gets the number of data fields contained in the current row.
        /// </summary>
        /// <param name="outRecordsetNumberOfFields">Output variable that represents number of fields in a row.</param>
        /// <returns>
        /// Function return value equals to one of ProxyError.CIE_XXXX constants numbers indicating user mode error types.
        /// </returns>
        public override int GetNumberOfFields(ref int outRecordsetNumberOfFields)
        {
            // The field count comes from the cache header, not from the current row.
            return GetColumnCount (ref outRecordsetNumberOfFields );
         }
       
        public override int FieldInfo(int field, ref string strOutRecordsetFieldName, ref int outRecordsetFieldWidth)
        {
            int retVal = ProxyError.CIE_OK;

            strOutRecordsetFieldName = "";
            outRecordsetFieldWidth = 0;

            // field is a zero-based index into the cache header.
            if (field < 0 || field >= _dataCache.Header.Columns.Count)
            {
                retVal = ProxyError.CIE_FIELD_NAME_UNDEFINED;

                return retVal;
            }

            DataTableCache.TableHeader.Column column = _dataCache.Header.Columns[field];
            if (column == null)
            {
                retVal = ProxyError.CIE_FIELD_NAME_UNDEFINED;

                return retVal;
            }

            strOutRecordsetFieldName = column.ColumnName;
            if (string.IsNullOrWhiteSpace(strOutRecordsetFieldName))
            {
                // A column with a blank name is reported as Field plus its one-based position, so
                // index 0 becomes "Field1". GetField accepts that name back through
                // GetIndexFromFieldPatternName.
                strOutRecordsetFieldName = "Field" + (field+1).ToString().Trim();
            }


            int sqlTextColWidth = IniParameters.GetAsInt(DataIniParameters.GROUP_SQL,
                        DataIniParameters.PARAM_TEXT_COL_WIDTH, out retVal);
            if (retVal != ProxyError.CIE_OK)
                sqlTextColWidth = DataTableCache.TableHeader.Column.TypeCodeTextMaximalLegacyWidth;

            // The width comes from the column's .NET type and size, capped or defaulted by the
            // configured text width.
            outRecordsetFieldWidth =
                DataTableCache.TableHeader.Column.GetTypeWidthForLegacyFormatString(column.NETType,
                column.ColumnSize, sqlTextColWidth );

            retVal = ProxyError.CIE_OK;
            return retVal;
        }

        /// <summary>
        /// Obtains the number of rows in the dataset.
        /// </summary>
        /// <param name="outRecordsetRowCount">Output variable containing count of fetched data rows.</param>
        /// <returns>
        /// Function return value equals to one of ProxyError.CIE_XXXX constants numbers indicating user mode error types.
        /// </returns>
        public override int GetRowCount(ref int outRecordsetRowCount)
        {
            int retVal = ProxyError.CIE_OK;
            // A connected recordset reads rows as it goes, so the total is not known; -1 is
            // returned with a success code.
            outRecordsetRowCount = -1;
            
            return retVal;
        }

        /// <summary>
        /// Gets the number of columns in the provided dataset.
        /// </summary>
        /// <param name="nOutRecordsetColumnCount">Output variable that represents number of columns returned.</param>
        /// <returns>
        /// Function return value equals to one of ProxyError.CIE_XXXX constants numbers indicating user mode error types.
        /// </returns>
        public override int GetColumnCount(ref int nOutRecordsetColumnCount)
        {
            int retVal = ProxyError.CIE_OK;
            nOutRecordsetColumnCount = 0;

            // _dataCache is null only after Dispose; in that case a plain error code of 1 is
            // returned and logged.
            if (_dataCache == null)
            {
                retVal = 1;
                SetAndLogError("GetColumnCount", "",ConnectionProxyHandle, "No cache object", retVal);
                return retVal;
            }

            nOutRecordsetColumnCount = _dataCache.Header.Columns.Count;

            return ProxyError.CIE_OK;
        }

		#endregion // DataObjectProxy Methods inherited

        #region public properties 

        public DataRecordsetConnected Recordset
        {
            get { return _recordset; }
            set { _recordset = value; }
        }

        public DataTableCache DataCache
        {
            get { return _dataCache; }
            set { _dataCache = value; }
        }
        #endregion // public properties 

        #region private data
        protected DataRecordsetConnected _recordset;

        /// <summary>
        /// The cache fills up through MergeData as Next tasks complete, and row keys follow the row
        /// numbering used by the recordset.
        /// </summary>
        private DataTableCache _dataCache = new DataTableCache("ProxyTable", null);

        /// <summary>
        /// Used only in post actions, to pass the legacy select text back to the connection proxy.
        /// </summary>
        private DataConnectionProxy ConnectionProxy { get; set; }
        #endregion // private data

        #region Task Methods

        protected override int ExecuteCiCodeCallbackPreActions(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int error)
        {
            // Only the Next variants carry a block of rows to merge. Other functions skip to the
            // SQLEnd check.
            if(
                contextBuffer.FunctionName == Constants.FunctionName.SQLNext ||
                contextBuffer.FunctionName == Constants.FunctionName.SQLDeviceNext
                )
            {
                //Merge return data back into cache
                if (callbackInfo != null && callbackInfo.IsSetConnectedRecordsetTable())
                {
                    DataTableCache dataCacheFromConnection = callbackInfo.ConnectedRecordsetTable;

                    int mergeResultError = ProxyError.CIE_OK;

                    // A trace level of -1 turns off tracing of the incoming block.
                    if (contextBuffer.TraceLevel != -1)
                    {
                        DataTableCache.TraceRecordset(LastErrorInfo, dataCacheFromConnection);
                    }

                    // When the reader reported end of dataset on its first read, the incoming
                    // table has no rows, so the merge is skipped.
                    if (
                        contextBuffer.ReturnError != ProxyError.CIE_END_OF_DATASET   
                        )
                    {
                        // CIE_OK and end of dataset from the merge are both treated as normal; any
                        // other code is only logged and does not change the task's result.
                        mergeResultError = _dataCache.MergeData(dataCacheFromConnection);

                        switch (mergeResultError)
                        {
                            case ProxyError.CIE_OK:
                                break;
                            
                            case ProxyError.CIE_END_OF_DATASET:
                                break;
                            default:
                                SetAndLogError("OnTaskCompletedPreActions", "", ConnectionProxyHandle, "Merging problem for connected data", mergeResultError); 
                                break;
                        }
                    }
                    
                    
                    // Repeats the cursor step from Next, now that the merged rows may include the
                    // row that was missing.
                    var nextCacheCursor = _cacheCursor + 1;
                    if (nextCacheCursor < 0)
                        nextCacheCursor = 0;

                    if (_dataCache.Rows.ContainsKey(nextCacheCursor))
                    {
                        _cacheCursor = nextCacheCursor;
                        // This compares with a string literal, while the other checks use the
                        // FunctionName constants.
                        if (contextBuffer.FunctionName == "SQLDeviceNext")
                            contextBuffer.ReturnedFormatData=GetFormatData();
                    }
                    else
                    {//For connected recordsets there is simplified logic. No aggressive cut cache on SQLNext.
                        // Moves the cursor one past the highest cached row, so later field reads
                        // report end of dataset. An earlier error code in ReturnError is kept, not
                        // overwritten.
                        _cacheCursor = _dataCache.GetMaxRowIDPlus1();
                        mergeResultError = ProxyError.CIE_END_OF_DATASET;
                        if (contextBuffer.ReturnError == ProxyError.CIE_OK)
                            contextBuffer.ReturnError = mergeResultError;
                    }
                }
                else
                {
                    // A Next callback without a table is logged as error 1, but the callback still
                    // returns CIE_OK.
                    int error1 = 1;
                    SetAndLogError("OnTaskCompletedPreActions", "", ConnectionProxyHandle, "No connected data cache in the callback", error1); 
                }
            }

            if(contextBuffer.FunctionName == Constants.FunctionName.SQLEnd)
            {
                // SQLEnd clears the whole cache once its task has completed.
                CleanRecordsetProxyCache(ClearTableCache.clearAll);
            }

			return ProxyError.CIE_OK;
        }

        protected override int ExecuteCiCodeCallbackPostActions(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int error)
        {
            // The Close task sets LegacySelect to an empty string. It is passed on only when the
            // task succeeded and a connection proxy exists.
            if(
                callbackInfo!= null && callbackInfo.IsSetLegacySelect()
                &&  error == ProxyError.CIE_OK &&
                ConnectionProxy != null
                )
            {
               ConnectionProxy.LegacySelect = callbackInfo.LegacySelect;
            }
            
            return ProxyError.CIE_OK;
        }
	
        #endregion

        #region public methods

        public override int CleanRecordsetProxyCache(ClearTableCache eClearTableCache)
        {
            if (_dataCache != null)
            {
                bool bReset = false;
                int error = _dataCache.Clear(eClearTableCache, out bReset);
                // The cursor goes back to -1 only when Clear reports a reset, so a partial clear
                // keeps the current position.
                if (bReset == true)
                    _cacheCursor = -1;
                return error;
            }
            return ProxyError.CIE_OK;
        }

        public string[,] GetFormatData()
        {
            int retVal = ProxyError.CIE_OK;
            string[,] formatData = null;

            long rowNumberUsed = _cacheCursor;
            // Returns null, not an empty array, when the cursor is not on a cached row or the row
            // has no cells.
            if (rowNumberUsed < 0 || !_dataCache.Rows.ContainsKey(rowNumberUsed))
            {
                return formatData;
            }
            
            DataTableCache.Row theRow = _dataCache.Rows[rowNumberUsed];
            if(theRow.Cells.Count == 0)
            {
                return formatData;
            }
            // Row 0 of the array holds column names and row 1 holds the formatted values, one
            // column per cell of the current row.
            formatData = new string[2,theRow.Cells.Count];

            int sqlTextColWidth = IniParameters.GetAsInt(DataIniParameters.GROUP_SQL,
            DataIniParameters.PARAM_TEXT_COL_WIDTH, out retVal);
            if (retVal != ProxyError.CIE_OK)
                sqlTextColWidth = DataTableCache.TableHeader.Column.TypeCodeTextMaximalLegacyWidth;

            string defaultTimestampFormat = IniParameters.GetAsString(DataIniParameters.GROUP_SQL,
                DataIniParameters.PARAM_DEFAULT_TIMESTAMP_FORMAT, out retVal);
            if (retVal != ProxyError.CIE_OK)
                defaultTimestampFormat = DataTableCache.TableHeader.Column.DefaultTimestampLegacyFormat;

            for (int i = 0; i < theRow.Cells.Count; ++i )
            {   
                // Header columns are looked up by the same index as the cells.
                formatData[0, i] = _dataCache.Header.Columns[i].ColumnName;
            }

            for (int i = 0; i < theRow.Cells.Count; ++i )
            {
                string value = "";
                bool isNull = true;
                // Null cells give whatever string GetStringRepresentation returns for them; the
                // null flag is not stored.
                retVal = theRow.Cells[i].GetStringRepresentation(out isNull, out value, sqlTextColWidth, defaultTimestampFormat);
                formatData[1, i] = value;

            }
            return formatData;
        }
        public override int Shutdown()
        {
            // Shutdown is the same as Dispose and always reports success.
            Dispose();
            return ProxyError.CIE_OK;
        }


        #endregion // public methods

        #region private methods

        public override void Dispose()
        {
            if (_dataCache != null)
            {
                _dataCache.Dispose();
                // Setting the field to null is what GetColumnCount and CleanRecordsetProxyCache
                // check for after disposal.
                _dataCache = null;
            }
        }
        #endregion
        
    }
}
