namespace Torleren.Platform.Data
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using Torleren.Platform.Tasks;

    #endregion

    /// <summary>
    /// This is an abstraction of the underlying ADO.NET managed data provider DbDataReader class. This class should surface the capabilities of the
    /// DbDataReader class and internally accumulate and propagate error conditions indicated by the DbException and NotSupportedException exceptions.
    /// See http://msdn.microsoft.com/en-us/library/system.data.common.dbdatareader.aspx
    /// </summary>
    public class DataRecordsetConnected : DataObjectInTask, IDisposable
    {
        #region Fields

        /// <summary>
        /// Position of the last row read into a block, as a key into the cache. It starts at -1 so
        /// that the first row read gets key 0. FirstRead resets it, and every row read afterwards
        /// gets the next number, so keys keep growing across blocks instead of restarting.
        /// </summary>
        private long _cacheCursor = -1;

        private string _deviceTableName = "";

        private int _deviceExternalFormatHandle = -1;

        /// <summary>
        ///  DbDataReader class does not provide mechanism to read specific number of rows, therefore this is the maximal read block size.
        /// </summary>
        private const int _rowQuant = 3;

        /// <summary>
        /// The client-side proxy that owns this recordset. Results produced here reach it through
        /// the task callback, not through direct calls.
        /// </summary>
        private DataRecordsetConnectedProxy _recordsetProxy;

        /// <summary>
        /// Maps a DbType reported in the schema's DataType column to a CLR type. It is used only
        /// when a provider reports a DbType instead of a Type. DbTypes not listed fall back to
        /// object, and Currency is held as long.
        /// </summary>
        private Dictionary<DbType, Type> _typeTranslation = new Dictionary<DbType, Type>()
        {
            {DbType.AnsiString,               typeof(string)},
            {DbType.Binary,                   typeof(byte[])},
            {DbType.Byte,                     typeof(byte)},
            {DbType.Boolean,                  typeof(bool)},
            {DbType.Currency,                 typeof(long)},
            {DbType.Date,                     typeof(DateTime)},
            {DbType.DateTime,                 typeof(DateTime)},
            {DbType.Decimal,                  typeof(decimal)},
            {DbType.Double,                   typeof(double)},
            {DbType.Guid,                     typeof(Guid)},
            {DbType.Int16,                    typeof(short)},
            {DbType.Int32,                    typeof(int)},
            {DbType.Int64,                    typeof(long)},
            {DbType.Object,                   typeof(object)},
            {DbType.SByte,                    typeof(sbyte)},
            {DbType.Single,                   typeof(float)},
            {DbType.String,                   typeof(string)},
            {DbType.Time,                     typeof(DateTime)},
            {DbType.UInt16,                   typeof(UInt16)},
            {DbType.UInt32,                   typeof(UInt32)},
            {DbType.UInt64,                   typeof(UInt64)},
            {DbType.VarNumeric,               typeof(decimal)},
            {DbType.AnsiStringFixedLength,    typeof(string)},
            {DbType.StringFixedLength,        typeof(string)},
            {DbType.Xml,                      typeof(string)},
            {DbType.DateTime2,                typeof(DateTime)},
            {DbType.DateTimeOffset,           typeof(DateTimeOffset)}
        };

        /// <summary>
        /// Created by ExecuteReader and shared by FirstRead, Next, Close and Dispose. Each of those
        /// methods copies it to a local before testing for null, so a later Dispose setting it to
        /// null does not change the reader that method is using.
        /// </summary>
        protected DbDataReader _reader;

        private int _hConnectionProxyHandle = -1; // invalid handle

        private DataConnection _dataConnection;

        #endregion


        #region constructor

        public DataRecordsetConnected(DataConnection dataConnection, DataRecordsetConnectedProxy recordsetProxy, DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo,
                ITaskQueue dataTaskQueue)
                : base(iNIParameters, lastErrorInfo, dataTaskQueue)
        {
            _dataConnection = dataConnection;
            _recordsetProxy = recordsetProxy;
        }

        #endregion constructor

        #region Task Methods


        /// <summary>
        /// Task body for closing the reader, run on the task queue. Cancellation wins over the real
        /// result, so a cancelled queue reports FMC_ProxyCanceled even for a close that would have
        /// succeeded.
        /// </summary>
        private void Close(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> thisTask = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            //
            // Check if the DataTaskQueue was cancelled after the task was executed.
            // Cancellation of a TaskQueue includes setting the ErrorCode for all tasks that have completed executing but not yet have
            // had their callback handler invoked. This is arguably a corner case but required to make this component deterministic.
            //
            if (IsCanceling())
            {
                // Leaves early without closing the reader and without setting Prop2, so the
                // callback gets no callback buffer.
                thisTask.Prop1.ReturnError = ProxyError.FMC_ProxyCanceled;

                return;
            }

            DataException dataExc = null;

            // Call the actual datasource request.
            int error = Close(ref dataExc);

            // store values that will be passed back from dataset task to proxy 
            error = PrepareResultForProxy(thisTask.Prop1, dataExc, error);

            // The empty LegacySelect marks the buffer as set. After a successful close, the
            // proxy's post-action copies this empty value onto the connection proxy.
            thisTask.Prop2 = new DataTaskBufferCallback();
            thisTask.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// Task body that fetches the next block of at most _rowQuant rows and hands it back in
        /// Prop2 so the proxy can merge it into its cache.
        /// </summary>
        private void Next(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> thisTask = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            //
            // Check if the DataTaskQueue was cancelled after the task was executed.
            // Cancellation of a TaskQueue includes setting the ErrorCode for all tasks that have completed executing but not yet have
            // had their callback handler invoked. This is arguably a corner case but required to make this component deterministic.
            //
            if (IsCanceling())
            {
                // When cancelled, no rows are read and Prop2 stays unset. The proxy's pre-action
                // then logs that no connected data cache came back.
                thisTask.Prop1.ReturnError = ProxyError.FMC_ProxyCanceled;

                return;
            }

            DataException dataExc = null;
            DataTableCache table;

            // Call the actual datasource request.
            int error = Next(ref dataExc, out table);

            // store values that will be passed back from dataset task to proxy 
            error = PrepareResultForProxy(thisTask.Prop1, dataExc, error);

            thisTask.Prop2 = new DataTaskBufferCallback();
            // Passed on even after an error, because the block may hold rows read before the
            // failure.
            thisTask.Prop2.ConnectedRecordsetTable = table;
        }
        #endregion Task Methods

        #region DataObjectInTask Interface

        /// <summary>
        /// Releases useds resources 
        /// </summary>
        public override void Dispose()
        {
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
        }
        #endregion DataObjectInTask Interface


        #region propertis
        public long CacheCursor
        {
            get { return _cacheCursor; }
            set { _cacheCursor = value; }
        }

        public DataRecordsetConnectedProxy RecordsetProxy
        {
            get { return _recordsetProxy; }
        }

        public string DeviceTableName
        {
            get { return _deviceTableName; }
            set { _deviceTableName = value; }
        }

        public int DeviceExternalFormatHandle
        {
            get { return _deviceExternalFormatHandle; }
            set { _deviceExternalFormatHandle = value; }
        }

        public int ConnectionProxyHandle
        {
            get { return _hConnectionProxyHandle; }
            set { _hConnectionProxyHandle = value; }
        }

        /// <summary>
        /// Gives 0 when no reader has been created. Otherwise it reports RecordsAffected, which
        /// ADO.NET defines as -1 for SELECT statements.
        /// </summary>
        public int NumberOfAffectedRows
        {
            get
            {
                if (_reader == null) return 0;
                return _reader.RecordsAffected;
            }
        }
        #endregion


        #region public methods

        /// <summary>
        /// Reader needs command to be prepared in order to be created. This function should be used to programmaticaly create that reader.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="dataExc">Detail exception object containing internal ADO.NET exceptions raised during execution</param>
        /// <returns>Error code</returns>
        virtual public int ExecuteReader(DbCommand command, ref DataException dataExc)
        {
            int retVal = ProxyError.CIE_OK;

            try
            {
                    _reader = command.ExecuteReader();
            }
            catch (DbException dbExc)
            {
                retVal = ProxyError.CIE_PROVIDER_ERROR;

                // Logged under the name "GetData", not "ExecuteReader". Keep this in mind when
                // searching logs.
                SetAndLogError("GetData", "", ConnectionProxyHandle, dbExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                // Built after SetAndLogError so that it wraps the error info just recorded in
                // _lastErrorInfo.
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = dbExc;

            }
            catch (InvalidOperationException invalidOpExc)
            {
                retVal = ProxyError.CIE_PROVIDER_ERROR;

                SetAndLogError("GetData", "", ConnectionProxyHandle, invalidOpExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = invalidOpExc;

            }
            return retVal;
        }

        protected override int OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter)
        {                                                                       
            return ProxyError.CIE_OK;
        }

        /// <summary>
        /// Closes the current reader if it exists and is open.
        /// </summary>
        /// <returns>This method returns error or OK.</returns>
        public int Close(ref DataException dataExc)
        {
            int retVal = ProxyError.CIE_OK;
            // Local copy, so the null and IsClosed checks and the Close call all act on the same
            // reader.
            DbDataReader reader = _reader;

            if (reader != null)
            {
                if (!reader.IsClosed)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch(DbException dbExc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("Close", "", ConnectionProxyHandle, dbExc.Message, ProxyError.CIE_PROVIDER_ERROR);

                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = dbExc;
                    }
                    catch (InvalidOperationException invalidOpExc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("Close", "", ConnectionProxyHandle, invalidOpExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = invalidOpExc;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Wraps the close in a queued task. The work runs later on DataTaskQueue, not during this
        /// call.
        /// </summary>
        public Task<DataTaskBuffer, DataTaskBufferCallback> Close()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, Close);
        }

        /// <summary>
        /// Reads first portion of the data that should satisfy client requests into cache. Moves reading cursor to first row.
        /// Also initializes the header of the table from the reader's schema.
        /// </summary>
        /// <param name="dataExc">Detail exception object containing internal ADO.NET exceptions raised during execution</param>
        /// <param name="table">Server side data object containing newly read portion of the data</param>
        /// <param name="bGetData">When false, only the header is read.</param>
        /// <returns>Error code numbers. This method should be consolidating cumulative error state of the component and maintaining strict logic about which error conditions are applicable.</returns>
        /// <see href="http://msdn.microsoft.com/en-us/library/system.data.common.dbdatareader.aspx"/>
        /// <see href="http://msdn.microsoft.com/en-us/library/system.data.common.dbdatareader.read.aspx">When Read returns false, the DataTable contains rows from the last read block</see>
        public int FirstRead(ref DataException dataExc, out DataTableCache table, bool bGetData)
        {
            int retVal = ProxyError.CIE_OK;
            table = null;

            DbDataReader reader = _reader;
            if (reader == null || reader.IsClosed)
            {
                retVal = (int)DataErrorCode.eDataErrorRecordsetIsClosed;
                return retVal;
            }

            // Resets cache numbering, so the first row of this query always gets key 0 whatever
            // the recordset read before.
            _cacheCursor = -1;

            table = new DataTableCache("TransContextTable", null);
            table.ReaderHasRows = false;

            DataTable schemaTable = reader.GetSchemaTable();

            if (schemaTable == null)
            {
                retVal = ProxyError.CIE_OK;
                return retVal;
            }
            
            // Builds one header column per schema row, in reader ordinal order. Cell i of each row
            // therefore lines up with header column i.
            foreach (DataRow row in schemaTable.Rows)
            {
                object colName = row["ColumnName"];
                object colType = row["DataType"];

                object colSize = row["ColumnSize"];
                object colNumericPrecision = row["NumericPrecision"];
                object colNumericScale = row["NumericScale"];


                string strColName = "";
                string strColType = "";
                Type type = typeof(object);
                int colSizeValue = -1;
                int colNumericPrecisionValue = -1;
                int colNumericScaleValue = -1;
                
                if (colName != null)
                    strColName = colName.ToString();

                if (colType != null)
                {
                    strColType = colType.ToString();
                    // Providers differ in what they put in DataType: usually a System.Type,
                    // sometimes a DbType. Anything else is logged, and the column stays typed as
                    // object.
                    if (colType is Type)
                        type = (Type)colType;
                    else if (colType is DbType)
                    {
                        if (_typeTranslation.ContainsKey((DbType)colType))
                            type = _typeTranslation[(DbType)colType];
                    }
                    else
                        SetAndLogError("FirstRead 1", "", ConnectionProxyHandle, "Unknown type of type column."
                            + "Elemetn of this type is " + colType.ToString()
                            , 1);
                }

                // Size, precision and scale stay at -1 unless the provider reports them as int.
                // DBNull or other numeric types count as unknown.
                if (colSize != null && colSize is int) colSizeValue = (int)colSize;
                if (colNumericPrecision != null && colNumericPrecision is int) colNumericPrecisionValue = (int)colNumericPrecision;
                if (colNumericScale != null && colNumericScale is int) colNumericScaleValue = (int)colNumericScale;

                table.Header.AddColumn(new DataTableCache.TableHeader.Column(
                    strColName
                    , strColType
                    , type
                    , colSizeValue , colNumericPrecisionValue, colNumericScaleValue));
            }
            table.HeaderIsCleared = false; // Seems that the SQLRead is ok. 
            // When only the header is wanted, the reader is not advanced, so the next Next call
            // returns the first data row.
            if (bGetData == false)
            {
                return retVal;
            }
            bool hasRows = false;
            // Reads at most _rowQuant rows per call. With a quant of 3 and a 7-row result, the
            // blocks hold 3, 3 and 1 rows, and the following call reads none and reports
            // CIE_END_OF_DATASET.
            for (long counter = 0; counter < (long)_rowQuant; ++counter)
            {
                int fieldCount = -1;
                try
                {
                    // Rechecked on every pass. An empty result leaves the loop with hasRows false,
                    // adds no rows and returns OK rather than end of dataset.
                    hasRows = reader.HasRows;
                    if (!hasRows)
                        break;

                    if (!reader.Read())
                    {
                        // End of data is reported only when this block got no rows at all. A short
                        // final block still returns OK.
                        if (counter == 0) retVal = ProxyError.CIE_END_OF_DATASET;
                        break;
                    }

                    fieldCount = reader.FieldCount;
                }
                catch (DbException dbExc)
                {
                    retVal = ProxyError.CIE_PROVIDER_ERROR;

                    SetAndLogError("FirstRead 2", "", ConnectionProxyHandle, dbExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                    dataExc = new DataException(_lastErrorInfo);
                    dataExc.OriginalException = dbExc;
                    // A failure in Read or FieldCount ends the block. Rows already added stay in
                    // the table, and the error is also stored in the header so it travels with the
                    // data.
                    table.Header.Error = retVal;
                    break;
                }
                catch (InvalidOperationException invalidOpExc)
                {
                    retVal = ProxyError.CIE_PROVIDER_ERROR;

                    SetAndLogError("FirstRead 3", "", ConnectionProxyHandle, invalidOpExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                    dataExc = new DataException(_lastErrorInfo);
                    dataExc.OriginalException = invalidOpExc;
                    table.Header.Error = retVal;
                    break;
                }
                catch(Exception exc)
                {
                    retVal = ProxyError.CIE_PROVIDER_ERROR;

                    SetAndLogError("FirstRead 4", "", ConnectionProxyHandle, exc.Message, ProxyError.CIE_PROVIDER_ERROR);
                    dataExc = new DataException(_lastErrorInfo);
                    dataExc.OriginalException = exc;
                    table.Header.Error = retVal;

                    break;
                }
                // The key is advanced only after a successful Read, so keys stay in an unbroken
                // sequence with no gaps.
                ++_cacheCursor;

                table.Rows.Add(_cacheCursor
                    , new DataTableCache.Row());


                for (int i = 0; i < fieldCount; ++i)
                {
                    object obj = null;

                    try
                    {
                        // A failing field does not drop the row. A null cell is added in its
                        // place, so the cell count still equals fieldCount and later columns keep
                        // their positions.
                        obj = reader[i];
                    }
                    catch (DbException dbExc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("FirstRead 5", "", ConnectionProxyHandle, dbExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = dbExc;
                        table.Header.Error = retVal;
                    }
                    catch (InvalidOperationException invalidOpExc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("FirstRead 6", "", ConnectionProxyHandle, invalidOpExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = invalidOpExc;
                        table.Header.Error = retVal;
                    }
                    catch (Exception exc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("FirstRead 7", "", ConnectionProxyHandle, exc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = exc;
                        table.Header.Error = retVal;
                    }


                    table.Rows[_cacheCursor].AddCell(new DataTableCache.Row.Cell(obj));
                }


                // Conclude runs after all cells are added, including any null placeholders for
                // failed fields.
                table.Rows[_cacheCursor].Conclude();
            }
            // Reports HasRows as last seen in the loop. It is left false if the first read failed
            // before HasRows was checked.
            table.ReaderHasRows = hasRows;

            return retVal;
        }
        /// <summary>
        /// Reads next portion of the data that should satisfy client requests into cache.
        /// </summary>
        /// <param name="dataExc">Detail exception object containing internal ADO.NET exceptions raised during execution</param>
        /// <param name="table">Server side data object containing newly read portion of the data</param>
        /// <returns>Error code numbers. This method should be consolidating cumulative error state of the component and maintaining strict logic about which error conditions are applicable.</returns>
        /// <see href="http://msdn.microsoft.com/en-us/library/system.data.common.dbdatareader.aspx"/>
        /// <see href="http://msdn.microsoft.com/en-us/library/system.data.common.dbdatareader.read.aspx">When Read returns false, the DataTable contains rows from the last read block</see>
        public int Next(ref DataException dataExc, out DataTableCache table)
        {
            int retVal = ProxyError.CIE_OK;
            table = null;

            DbDataReader reader = _reader;
            if (reader == null || reader.IsClosed)
            {
                retVal = (int)DataErrorCode.eDataErrorRecordsetIsClosed;
                return retVal;
            }
            table = new DataTableCache("TransContextTable", null);

           
            bool hasRows = false;


            for (long counter = 0; counter < (long)_rowQuant; ++counter)
            {
                int fieldCount = -1;
                try
                {
                    hasRows = reader.HasRows;
                    if (!hasRows)
                        break;

                    if (!reader.Read())
                    {
                        if (counter == 0) retVal = ProxyError.CIE_END_OF_DATASET;
                        
                        break;
                    }
                    fieldCount = reader.FieldCount;

                    // Incremented inside the try right after a successful Read. If FieldCount or
                    // the header build throws after this point, the key is spent but no row is
                    // added, which leaves a gap in the keys.
                    ++_cacheCursor;

                    // Each block gets its own header, built from the reader's names and field
                    // types on the first row read. Size, precision and scale are not filled in
                    // here.
                    if (counter == 0)
                    {
                        for (int i = 0; i < fieldCount; ++i)
                        {
                            table.Header.AddColumn(new DataTableCache.TableHeader.Column(reader.GetName(i), null, reader.GetFieldType(i)));
                        }
                    }
                }
                catch (DbException dbExc)
                {
                    retVal = ProxyError.CIE_PROVIDER_ERROR;

                    SetAndLogError("Next 2", "", ConnectionProxyHandle, dbExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                    dataExc = new DataException(_lastErrorInfo);
                    dataExc.OriginalException = dbExc;
                    table.Header.Error = retVal;
                    break;
                }
                catch(InvalidOperationException invalidOpExc)
                {
                    retVal = ProxyError.CIE_PROVIDER_ERROR;

                    SetAndLogError("Next 3", "", ConnectionProxyHandle, invalidOpExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                    dataExc = new DataException(_lastErrorInfo);
                    dataExc.OriginalException = invalidOpExc;
                    table.Header.Error = retVal;
                    break;
                }
                catch (Exception exc)
                {
                    retVal = ProxyError.CIE_PROVIDER_ERROR;

                    SetAndLogError("Next 4", "", ConnectionProxyHandle, exc.Message, ProxyError.CIE_PROVIDER_ERROR);
                    dataExc = new DataException(_lastErrorInfo);
                    dataExc.OriginalException = exc;
                    table.Header.Error = retVal;
                    break;
                }
                table.Rows.Add(_cacheCursor
                    , new DataTableCache.Row());


                for (int i = 0; i < fieldCount; ++i)
                {
                    object obj = null;
                    try
                    {
                        obj = reader[i];
                    }
                    catch (DbException dbExc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("Next 5", "", ConnectionProxyHandle, dbExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = dbExc;
                        table.Header.Error = retVal;
                    }
                    catch (InvalidOperationException invalidOpExc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("Next 6", "", ConnectionProxyHandle, invalidOpExc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = invalidOpExc;
                        table.Header.Error = retVal;
                    }
                    catch (Exception exc)
                    {
                        retVal = ProxyError.CIE_PROVIDER_ERROR;

                        SetAndLogError("Next 7", "", ConnectionProxyHandle, exc.Message, ProxyError.CIE_PROVIDER_ERROR);
                        dataExc = new DataException(_lastErrorInfo);
                        dataExc.OriginalException = exc;
                        table.Header.Error = retVal;
                    }

                    // A null placeholder is added for a failed field, as in FirstRead, so cell
                    // positions match header positions.
                    table.Rows[_cacheCursor].AddCell(new DataTableCache.Row.Cell(obj));
                }

                table.Rows[_cacheCursor].Conclude();
            }

            table.ReaderHasRows = hasRows;

            return retVal;
        }

        /// <summary>
        /// Wraps Next in a queued task. The rows arrive through the proxy's callback, not as a
        /// return value.
        /// </summary>
        public Task<DataTaskBuffer, DataTaskBufferCallback> Next()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, Next);
        }

        #endregion

        #region private methods

       public bool IsCanceling()
        {
            return _dataConnection.IsCanceling();
        }

        /// <summary>
        /// Runs after the work is done. An exception object takes priority over the plain error
        /// code, and a cancellation seen at this point overrides both. The method itself always
        /// returns OK.
        /// </summary>
        protected int PrepareResultForProxy(DataTaskBuffer taskContext, DataException exc, int error)
        {          
            if (exc != null)
            {
                // exc.Error is used instead of the local error code, so the code given to the
                // client is the one recorded by SetAndLogError.
                taskContext.Exception = exc;
                taskContext.ReturnError = exc.Error;
            }
            else
            {
                taskContext.ReturnError = error;
            }

            //
            // Check if the DataTaskQueue was cancelled after the task was executed.
            // Cancellation of a TaskQueue includes setting the ErrorCode for all tasks that have completed executing but not yet have
            // had their callback handler invoked. This is arguably a corner case but required to make this component deterministic.
            //
            if (IsCanceling())
            {
                taskContext.ReturnError = ProxyError.FMC_ProxyCanceled;
            }

            return ProxyError.CIE_OK;
        }
        #endregion
    }
}
