/*
 * Wraps an ODBC connection for the shared DataConnection base. The constructor builds an
 * OdbcConnection from the base's processed connection string and optionally subscribes a
 * state-change handler. The overrides add per-error ODBC detail to error descriptions and set the
 * connection timeout. AddParametersToCommand translates the generic DataParameter list into
 * OdbcParameter objects on the base's current command. The command must already exist in
 * _currentCommand before parameters are added.
 */
using System;
using System.Data.Odbc;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    public class DataConnectionOdbc: DataConnection
    {
        public DataConnectionOdbc(string                  connectionString, 
                                  DataConnectionProxy     connectionProxy, 
                                  System.Data.StateChangeEventHandler stateChangeEvent,
                                  DataIniParameters       iNIParameters, 
                                  DataErrorLogAndInfo     lastErrorInfo,
                                  ITaskQueue              dataTaskQueue):
                   base(connectionString, connectionProxy, iNIParameters, lastErrorInfo, dataTaskQueue)        
        {
            // The base constructor has set _connectionStringProcessed by now.
            // OdbcConnectionStringBuilder parses it, is kept in _stringBuilder, and supplies the
            // text that opens the connection.
            this._stringBuilder = new OdbcConnectionStringBuilder(_connectionStringProcessed);
            _connection = new OdbcConnection(_stringBuilder.ToString());
            // The handler is stored and attached only when one is supplied.
            if (stateChangeEvent != null)
            {
                this._stateChangeEvent = stateChangeEvent;
                this._connection.StateChange += _stateChangeEvent;
            }
        }

        #region Helper Methods
        protected override string GetDescriptionFromException(System.Data.Common.DbException exc)
        {
            // The result starts with the base text. For an OdbcException, an "Odbc Info:" header
            // follows with one "Index #n: Error: ..." line per driver error, with n counting from
            // 0. Other exception types add nothing.
            System.Text.StringBuilder description = new System.Text.StringBuilder(base.GetDescriptionFromException(exc));

            OdbcException sqlExc = exc as OdbcException;
            if (sqlExc != null)
            {
                description.Append("Odbc Info: \n");
                for (int i = 0; i < sqlExc.Errors.Count; i++)
                {
                    description.Append("Index #");
                    description.Append(i.ToString());
                    description.Append(": ");
                    description.Append("Error: ");
                    description.Append(sqlExc.Errors[i].ToString());
                    description.Append("\n");
                }
            }

            return description.ToString();
        }

        protected override int SetConnectionTimeOut(int timeOut)
        {
            // The cast holds because the constructor always stores an OdbcConnection in
            // _connection. Unlike SqlConnection, OdbcConnection lets ConnectionTimeout be assigned
            // directly.
            OdbcConnection cnn = (OdbcConnection)_connection;
            cnn.ConnectionTimeout = timeOut;

            // Success is reported unconditionally; any exception from the assignment propagates to
            // the caller.
            return 0;
        }


        protected override   int AddParametersToCommand(System.Collections.Generic.List<DataParameter> parameters)
        {
            int nError = 0;

            // When no list is passed, the object's own DataParameters are bound.
            System.Collections.Generic.List<DataParameter> dataParameters = parameters == null ? DataParameters:parameters;

            // The command's earlier parameters are dropped so only this list is sent. ODBC binds
            // parameters by position, so list order decides which placeholder each value fills.
            _currentCommand.Parameters.Clear();
            foreach(DataParameter parameter in dataParameters)
            {
                OdbcParameter param = new OdbcParameter();
                param.ParameterName = parameter.ParameterName;
                param.Value = parameter.ParameterValue;
                // Integer and double get explicit ODBC types here. eDataDefault, and any value not
                // listed, leaves OdbcType to be inferred from the assigned value.
                switch (parameter.ParameterType)
                {
                    case DataParameterType.eDataInteger :
                        param.OdbcType= System.Data.Odbc.OdbcType.Int;
                        break;
                    case DataParameterType.eDataDouble :
                        param.OdbcType= System.Data.Odbc.OdbcType.Double;
                        break;
                    case DataParameterType.eDataNVarChar :
                        param.OdbcType= System.Data.Odbc.OdbcType.NVarChar;
                        break;
                    case DataParameterType.eDataNChar :
                        param.OdbcType= System.Data.Odbc.OdbcType.NChar;
                        break;
                    case DataParameterType.eDataVarChar :
                        param.OdbcType= System.Data.Odbc.OdbcType.VarChar;
                        break;
                    case DataParameterType.eDataChar :
                        param.OdbcType= System.Data.Odbc.OdbcType.Char;
                        break;
                    case DataParameterType.eDataDefault :
                        break;
                }

                // An ArgumentException from Add is logged with code 4 without stopping the loop.
                // The method returns 4 if any parameter failed, otherwise 0.
                try
                {
                    _currentCommand.Parameters.Add(param);
                }catch (System.ArgumentException exc)
                {
                    nError = 4;
                    SetAndLogError("AddParameterToCommand", "", this.Handle, exc.Message, 4);
                }
            }

            return nError;
        }

        #endregion Helper Methods
    }
}
