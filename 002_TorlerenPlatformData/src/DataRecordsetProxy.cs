using System.Text.RegularExpressions;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    #region Using Directives

    using System;

    #endregion

    #region Overridden DataObjectProxy Methods 

    /// <summary>
    /// DataRecordsetProxy is a class that implements client facing of the component, it is instantiated on the client side and while interacting with component does
    /// not manipulate data directly but going through DataObjectProxy and DataObjectTask (inherited) function-like macros.
    /// </summary>
    public abstract class DataRecordsetProxy : DataObjectProxy, IDisposable
    {
        #region Fields

        /// <summary>
        /// ConnectionProxy is not really a true proxy which has its logical equivalent to the end-user but rather a milestone on the way on waterfall.
        /// Still, it is useful and concievable to access some of the connection data when wrapping which recordset/cominand they  associated with.
        /// Connection component will have to maintains a list of maintained recordsets duplicating the list of its proxy.
        /// </summary>
        private int _hConnectionProxyHandle = -1; // invalid handle

        #endregion

        private int _recordsetSizeInMemoryMB;
        
        #region constructor
        /// <summary>
        /// Stores only the connection proxy's handle, which is used to tag logged errors. The
        /// connection proxy must not be null.
        /// </summary>
        public DataRecordsetProxy(ITaskQueue connectionQueue, DataConnectionProxy connectionProxy, DataIniParameters iNIParameters , DataErrorLogAndInfo lastErrorInfo)
            : base(connectionQueue, iNIParameters, lastErrorInfo)
        {
            ConnectionProxyHandle = connectionProxy.Handle;
        }
        #endregion constructor

        #region public properties 

        public int ConnectionProxyHandle
        {
            get { return _hConnectionProxyHandle; }
            set { _hConnectionProxyHandle = value; }
        }
        #endregion public properties
       
        #region public methods (inherited)

        public abstract int Next(DataTaskBuffer contextBuff);
        public abstract int Previous();
        public abstract int GetField(string strFieldName, long nRowNumber, ref string strOutRecordsetFieldValue);
        public abstract int IsNullField(string strFieldName, long nRowNumber, ref int nOutRecordsetFieldIsNull);
        public abstract int GetNumberOfFields(ref int nOutRecordsetNumberOfFields);
        public abstract int FieldInfo(int hField, ref string strOutRecordsetFieldName, ref int nOutRecordsetFieldWidth);
        public abstract int GetRowCount(ref int nOutRecordsetRowCount);
        public abstract int GetColumnCount(ref int nOutRecordsetColumnCount);
        public abstract int CleanRecordsetProxyCache(ClearTableCache eClearTableCache);
        #endregion  public methods (inherited)

        #region DataObjectProxy inherited methods
        /// <summary>
        /// Fills strOutValue with the default info but still returns CIE_FEATURE_NOT_SUPPORTED.
        /// Callers should not treat that code as meaning the value is empty.
        /// </summary>
        public override int Info(int Type, ref string strOutValue)
        {
            int retVal = ProxyError.CIE_FEATURE_NOT_SUPPORTED;
            DataManager.DefaultInfo(Type, ref strOutValue);
            return retVal;
        }

        /// <summary>
        /// Only the text column width and the default timestamp format are recognised in the SQL
        /// group. The method still returns OK for every parameter, because retVal is never
        /// returned.
        /// </summary>
        public override int OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter)
        {
            int retVal = ProxyError.CIE_OK;

            switch (iNIParameter.Group)
            {
                case DataIniParameters.GROUP_SQL:
                    switch (iNIParameter.Name)
                    {
                        case DataIniParameters.PARAM_TEXT_COL_WIDTH:
                            break;

                        case DataIniParameters.PARAM_DEFAULT_TIMESTAMP_FORMAT:
                            break;

                        default:
                            retVal = ProxyError.CIE_FEATURE_NOT_SUPPORTED;
                            break;
                    }
                    break;

                default:
                    retVal = ProxyError.CIE_FEATURE_NOT_SUPPORTED;
                    break;
            }
            return ProxyError.CIE_OK;
        }
        #endregion // DataObjectProxy inherited methods

        #region methods

        public long CacheCursor
        {
            get { return _cacheCursor; }
            set { _cacheCursor = value; }
        }

        public int RecordsetSizeInMemoryMB
        {
            get { return _recordsetSizeInMemoryMB; }
            set { _recordsetSizeInMemoryMB = value; }
        }   
        #endregion

        #region Protected Methods

        /// <summary>
        /// Key of the current row in the client cache. -1 means no row is current yet, so the first
        /// Next looks for key 0.
        /// </summary>
        protected long _cacheCursor = -1;
        #endregion


        #region statics

        /// <summary>
        /// Matches names like "Field3" or " field12 " anywhere in the string, ignoring case. It is
        /// not anchored, so "MyField2x" also gives 2.
        /// </summary>
        private static Regex _regexFieldPatternName =
            new Regex(@"\s*Field(?<colnum>\d+)\s*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Converts a 1-based "FieldN" name to a 0-based column index. For example, "Field3" gives
        /// 2 and "Field0" gives -1. Returns -1 when there is no match or the number does not fit in
        /// an int. A null name throws ArgumentNullException.
        /// </summary>
        public static int GetIndexFromFieldPatternName(string strFieldName)
        {
            Match match = _regexFieldPatternName.Match(strFieldName);
            if (match.Success)
            {
                var colNumberGroup = match.Groups["colnum"];
                if (colNumberGroup.Success)
                {
                    // parse for the column number
                    int colNumber = -1;

                    if (Int32.TryParse(colNumberGroup.Value, out colNumber))
                    {
                        // subtract 1 to make the column number zero-indexed.
                        return colNumber - 1;
                    }

                }
            }

            return -1;
        }
        #endregion
    }
    #endregion // Overridden DataObjectProxy Methods 
}
