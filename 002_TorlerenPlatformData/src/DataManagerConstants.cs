using System;

namespace Torleren.Platform.Data
{
  //***************************************************************************
  // Enumerations
  //***************************************************************************
  
  /// <summary>
  /// Defines which trace level should be recorded
  /// </summary>
  public enum DataTraceLevel
  {
    /// <summary>
    /// Specifies that no event should be planted in the trace
    /// </summary>
    /// <remarks>
    /// This is only relevant to win32 clients, CtAPIs can always issue DataManager::TraceEntry API call, which is no ops in this case.
    /// </remarks>
    eDataTraceNoTracing = -1,
    /// <summary>
    /// Specifies that only basic trace events should be recorded
    /// </summary>
    eDataTraceBasic = 0,
    /// <summary>
    /// Level 1 corespond to @TraceFlag=1 is Torleren.ini syntax
    /// Currently, recording along with values is not possible irrespecive of this setting
    /// When it was possible, the approach was to query at CtApi level with DataManager.GetTraceFlag
    /// </summary>
    eDataTraceBasicWithValues = 1
  }
  #region Old constants still in use

  // Error codes for aceess with DataManager
  public enum DataErrorCode
  {
    /// <summary>
    /// These numbers are returned as plain ints through the proxy API. Existing values must never
    /// be renumbered.
    /// </summary>
    eDataErrorNoError = 0,
    eDataErrorGeneralSoftware = 1,
    eDataErrorWrongArgument = 2,
    eDataErrorNoMemory = 3,
    eDataErrorDBError = 4,
    eDataErrorConnectionStillActive = 5,
    eDataErrorConnectionNotExists = 6,
    eDataErrorRecordsetNotExists = 7,
    eDataErrorStatementNotExists = 8,
    eDataErrorRecordsetIsFeeded = 9,
    eDataErrorUserCanceledOperation = 10,
    eDataErrorTransactionAlreadyPending = 11,
    eDataErrorNoActiveTransaction = 12,
    eDataErrorTooManyConnections = 13,

    /// <summary>
    /// This code signals the normal end of cursor movement and is not a failure.
    /// </summary>
    eDataErrorRecordsetEndOfData = 14,

    eDataErrorRecordsetsSizeExceeded = 15,
    eDataErrorRecordsetIsClosed = 16,
    eDataErrorRecordsetFieldNotFound = 17,
    
    eDataErrorDataInconsistent = 18,
    eDataErrorDataDeviceRecordNotFound = 19,

    eDataErrorMixingNewAndOldCalls = 20
  };

  // Parameter types
  public enum DataParameterType
  {
    /// <summary>
    /// Values 1 to 4 are the string kinds accepted by ParameterSetAsString through a cast from
    /// short.
    /// </summary>
    eDataDefault = 0,
    eDataNVarChar = 1,
    eDataNChar = 2,
    eDataVarChar = 3,
    eDataChar = 4,
    eDataInteger = 5,
    eDataDouble = 6
  };

  // These are the types for DataManager::Info calls.
  public enum DataInfoType
  {
    /// <summary>
    /// String representation of the connection string.
    /// </summary>
    eDataInfoConnect = 0,
    /// <summary>
    /// String representation of the statement or query.
    /// </summary>
    eDataInfoSelect = 1,
    eDataInfoFile = 2,
    eDataInfoFormat = 3,
    eDataInfoHandle = 4,
    eDataInfoState = 5,
    /// <summary>
    /// Proxies answer this type with their connection handle as a decimal string.
    /// </summary>
    eDataInfoDefConnection = 6,
    eDataInfoTransaction = 7
  };
    // This is used by the old DataTable and NameOfIndexEx
  public enum ClearTableCache
  {
    /// <summary>
    /// The disconnected recordset acts only on clearAll.
    /// </summary>
    clearNothing = 0,			//< Does not clear anything
    clearRows = 1,				//< Clears rows only
    clearAll = 2				//< Clears both, the structure, the column headers array and the table itself
  };

  #endregion

  #region The names the callers use for the codes above

  // Each name below carries the value of the DataErrorCode, DataInfoType or DataTraceLevel of the
  // same meaning, so every caller hands back the same numbers and error texts.

  // The data manager's names for the error codes.
  public enum DataError
  {
    eDataNoError = DataErrorCode.eDataErrorNoError,
    eDataInternalError = DataErrorCode.eDataErrorGeneralSoftware,
    eDataRegistrationProblem = DataErrorCode.eDataErrorGeneralSoftware,
    eDataWrongParameter = DataErrorCode.eDataErrorWrongArgument,
    eDataConnectionStillOpen = DataErrorCode.eDataErrorConnectionStillActive,
    eDataWrongHandle = DataErrorCode.eDataErrorConnectionNotExists,
    eDataIniTooManyConnections = DataErrorCode.eDataErrorTooManyConnections,
    eDataEndOfData = DataErrorCode.eDataErrorRecordsetEndOfData,
    eDataIniTooManyRecordsets = DataErrorCode.eDataErrorRecordsetsSizeExceeded
  };

  // The connection proxy's names for the error codes.
  public enum kDataErrors
  {
    kNoError = DataErrorCode.eDataErrorNoError,
    kUnkonwn = DataErrorCode.eDataErrorGeneralSoftware,
    kNoManager = DataErrorCode.eDataErrorGeneralSoftware,
    kInputOutsideLimits = DataErrorCode.eDataErrorWrongArgument,
    kNoResources = DataErrorCode.eDataErrorNoMemory,
    kInvalidHandle = DataErrorCode.eDataErrorConnectionNotExists,
    kNoProxy = DataErrorCode.eDataErrorRecordsetNotExists,
    kEndOfFile = DataErrorCode.eDataErrorRecordsetEndOfData,
    kNoCache = DataErrorCode.eDataErrorRecordsetIsClosed,
    kNotFound = DataErrorCode.eDataErrorDataDeviceRecordNotFound,
    kUsedSqlRecordsetGetMaxRows = DataErrorCode.eDataErrorMixingNewAndOldCalls,
    kUsedSqlRecordsetGetCurrentRow = DataErrorCode.eDataErrorMixingNewAndOldCalls,
    kUsedSqlRecordsetGetValue = DataErrorCode.eDataErrorMixingNewAndOldCalls,
    /// <summary>
    /// Not an error: the call succeeded and the caller must drop the handle it used.
    /// </summary>
    kProxyNeedsInvalidation = DataErrorCode.eDataErrorMixingNewAndOldCalls + 1
  };

  // The recordset proxies' names for the error codes.
  public static class ProxyError
  {
    public const int CIE_OK = (int)DataErrorCode.eDataErrorNoError;
    public const int CIE_FEATURE_NOT_SUPPORTED = (int)DataErrorCode.eDataErrorGeneralSoftware;
    public const int CIE_PROVIDER_ERROR = (int)DataErrorCode.eDataErrorDBError;
    public const int FMC_ProxyCanceled = (int)DataErrorCode.eDataErrorUserCanceledOperation;
    public const int CIE_END_OF_DATASET = (int)DataErrorCode.eDataErrorRecordsetEndOfData;
    public const int CIE_FIELD_NAME_UNDEFINED = (int)DataErrorCode.eDataErrorRecordsetFieldNotFound;
  }

  // The table cache's names for the error codes.
  public enum DataErrorCodes
  {
    DataErrorNone = DataErrorCode.eDataErrorNoError,
    DataErrorNullPointer = DataErrorCode.eDataErrorGeneralSoftware,
    DataErrorNull = DataErrorCode.eDataErrorGeneralSoftware,
    DataErrorInvalidTraceLevel = DataErrorCode.eDataErrorWrongArgument,
    DataErrorString = DataErrorCode.eDataErrorWrongArgument,
    DataErrorMissingObject = DataErrorCode.eDataErrorRecordsetNotExists,
    DataErrorColumnInfo = DataErrorCode.eDataErrorRecordsetFieldNotFound,
    DataErrorContextInvalidState = DataErrorCode.eDataErrorDataInconsistent,
    DataErrorDiffInfoSameAttJust = DataErrorCode.eDataErrorDataInconsistent
  };

  // The data manager's names for the Info types.
  public enum DataInfo
  {
    eConnectString = DataInfoType.eDataInfoConnect,
    eLastCommand = DataInfoType.eDataInfoSelect,
    eIsDevice = DataInfoType.eDataInfoFile,
    eHasRows = DataInfoType.eDataInfoFormat,
    eRecordsAffected = DataInfoType.eDataInfoHandle,
    eConnectionState = DataInfoType.eDataInfoState,
    estoredRecordset = DataInfoType.eDataInfoDefConnection,
    eProvider = DataInfoType.eDataInfoTransaction
  };

  public static class DataConstants
  {
    // The connection proxy's names for the Info types.
    public enum SQLINFO
    {
      CONNECT = DataInfoType.eDataInfoConnect,
      SELECT = DataInfoType.eDataInfoSelect,
      FILE = DataInfoType.eDataInfoFile,
      MAXROWS = DataInfoType.eDataInfoFormat,
      CURRENTROW = DataInfoType.eDataInfoHandle,
      CONNECTSTATE = DataInfoType.eDataInfoState,
      VALUE = DataInfoType.eDataInfoDefConnection,
      COMMIT = DataInfoType.eDataInfoTransaction
    };
  }

  public enum kDataTraceType
  {
    kDataTraceAllOff = DataTraceLevel.eDataTraceNoTracing
  };

  // Whether a recordset field is null, as FieldIsNull hands it back.
  public enum DataIIDXIsNull
  {
    eDataIIDXNoIsNotNull = 0,
    eDataIIDXYesIsNull = 1
  };

  // The names of the script functions a call comes from (DataTaskBuffer.FunctionName).
  public static class Constants
  {
    public static class FunctionName
    {
      public const string SQLNext = "SQLNext";
      public const string SQLEnd = "SQLEnd";
      public const string SQLDeviceNext = "SQLDeviceNext";
    }
  }

  #endregion

  // Delegate used to implement DataManager::DoSomethingEx
  public delegate int DataUnManagedCallbackHandler(DataTaskBufferBase operationContext);
}
