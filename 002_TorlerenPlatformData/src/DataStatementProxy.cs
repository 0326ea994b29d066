/*
 * Holds one SQL statement's text and a list of named, typed parameters, tied to a connection by
 * that connection proxy's handle. SetStatement and AppendStatement build the text, which Info
 * hands back. The parameter methods fill the list in call order, and GetCopyOfParameters gives a
 * copy of it to the colour display relation. Close, Dispose and Shutdown hold nothing to release,
 * so they return success and leave the text and the parameters as they are.
 */
namespace Torleren.Platform.Data
{
  using System;
  using System.Collections.Generic;
  using Torleren.Platform.Tasks;

  public class DataStatementProxy : DataObjectProxy
  {

    #region Member Variables

    private string _statement = "";

    /// <summary>
    /// Stays -1 only until the constructor reads connectionProxy.Handle, so the constructor needs a
    /// non-null proxy.
    /// </summary>
    private int _connectionProxyHandle = -1;

    #endregion

    #region Constructor

    public DataStatementProxy(ITaskQueue connectionQueue, DataConnectionProxy connectionProxy, DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo)
      : base(connectionQueue, iNIParameters, lastErrorInfo)
    {
      _connectionProxyHandle = connectionProxy.Handle;
      // Created here so the parameter methods can add to the list without a null check.
      DataParameters = new List<DataParameter>();
    }

    #endregion

    #region Enum

    public enum DataStatementType
    {
      eStatementTypeUnknown = 0,
      eStatementTypeSelect = 1,
      eStatementTypeDelete = 2,
      eStatementTypeInsert = 3,
      eStatementTypeReplace = 4,
      eStatementTypeUpdate = 5,
      eStatementTypeAlter = 6,
      eStatementTypeBegin = 7,
      eStatementTypeCommit = 8,
      eStatementTypeCreate = 9,
      eStatementTypeDrop = 10,
      eStatementTypeEnd = 11,
      eStatementTypeRollback = 12
    };

    #endregion

    #region Public Properties

    protected List<DataParameter> DataParameters
    {
      get;
      set;
    }


    public string Statement
    {
      get
      {
        return _statement;
      }
      set
      {
        _statement = value;
      }
    }

    public int ConnectionProxyHandle
    {
      get
      {
        return _connectionProxyHandle;
      }
      set
      {
        _connectionProxyHandle = value;
      }
    }

    #endregion

    #region Statement Member Methods

    /// <summary>
    /// Null or empty input stores "" rather than null, so Info never hands back a null statement.
    /// </summary>
    public int SetStatement(string strStmt)
    {
      string strSql = "";
      if (!string.IsNullOrEmpty(strStmt))
      {
        strSql = strStmt;
      }

      _statement = strSql;

      return (int)DataErrorCode.eDataErrorNoError;
    }

    /// <summary>
    /// Joins the pieces with no separator: "SELECT *" then " FROM T" gives "SELECT * FROM T". A
    /// null or empty piece adds nothing.
    /// </summary>
    public int AppendStatement(string strStmt)
    {
      string strSql = "";
      if (!string.IsNullOrEmpty(strStmt))
      {
        strSql = strStmt;
      }

      _statement += strSql;
      return (int)DataErrorCode.eDataErrorNoError;
    }

    #endregion

    #region Base Member Methods

    /// <summary>
    /// Answers only the select and default connection types. Any other type returns
    /// eDataErrorWrongArgument after DataManager.DefaultInfo sets the output.
    /// </summary>
    public override int Info(int Type, ref string strOutValue)
    {
      int iRetVal = (int)DataErrorCode.eDataErrorNoError;
      switch (Type)
      {
        case (int)DataInfoType.eDataInfoSelect:
          strOutValue = Statement;
          break;

        case (int)DataInfoType.eDataInfoDefConnection:
          strOutValue = ConnectionProxyHandle.ToString();
          break;

        default:
          iRetVal = (int)DataErrorCode.eDataErrorWrongArgument;
          DataManager.DefaultInfo(Type, ref strOutValue);
          break;
      }

      return iRetVal;
    }

    public override int OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter)
    {
      //Do nothing for this object
      return (int)DataErrorCode.eDataErrorNoError;
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Dispose is empty, so Close only reports success.
    /// </summary>
    public override int Close(DataTaskBuffer contextBuff)
    {
      //Call finish clean
      Dispose();
      return (int)DataErrorCode.eDataErrorNoError;
    }

    public override int Shutdown()
    {
      return (int)DataErrorCode.eDataErrorNoError;
    }

    #endregion

    #region Colour display relation parameter

    // The methods in this region are used to manipulate the statements parameters (colour synchcolour parameters) The concept is exclusevely used
    // to implement the colour display relation.

    public int ParameterSetAsInt(string parameterName, int parameterValue)
    {
      DataParameter dataParameter = new DataParameter(parameterName, parameterValue, DataParameterType.eDataInteger);
      // Each call appends, so setting the same name twice keeps both entries, in call order.
      DataParameters.Add(dataParameter);
      return (int)DataErrorCode.eDataErrorNoError;
    }

    public int ParameterSetAsReal(string parameterName, double parameterValue)
    {
      DataParameter dataParameter = new DataParameter(parameterName, parameterValue, DataParameterType.eDataDouble);
      DataParameters.Add(dataParameter);
      return (int)DataErrorCode.eDataErrorNoError;
    }

    /// <summary>
    /// nStrType is cast straight to DataParameterType with no range check: 1 gives eDataNVarChar
    /// and 3 gives eDataVarChar.
    /// </summary>
    public int ParameterSetAsString(string parameterName, string parameterValue, short nStrType)
    {
      DataParameter dataParameter = new DataParameter(parameterName, parameterValue, (DataParameterType)nStrType);
      DataParameters.Add(dataParameter);
      return (int)DataErrorCode.eDataErrorNoError;
    }

    public int ParameterClearAll()
    {
      // Empties the parameters but keeps the statement text.
      DataParameters.Clear();
      return (int)DataErrorCode.eDataErrorNoError;
    }

    // This member function is used by the Colour Display relation to get the current parameters.
    public List<DataParameter> GetCopyOfParameters()
    {
      List<DataParameter> outDataParameters = null;
      // Returns null rather than an empty list when there are no parameters, so callers must check
      // for null.
      if (DataParameters.Count <= 0)
      {
        return outDataParameters;
      }

      // return a copy of paramters, if colour/display parameter within main (object provider) thread will be changed
      // within condition processing thread (conditions processor), then condition processor might throw exception
      outDataParameters = new List<DataParameter>();
      foreach (DataParameter dataParameter in DataParameters)
      {
        outDataParameters.Add(new DataParameter(dataParameter));
      }

      return outDataParameters;
    }

    #endregion


  }
}
