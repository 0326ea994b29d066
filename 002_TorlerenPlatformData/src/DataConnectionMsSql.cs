/*
 * Wraps a SQL Server connection for the shared DataConnection base. The constructor turns the
 * base's processed connection string into a SqlConnection and can hook a state-change handler onto
 * it. GetDescriptionFromException adds every SQL Server error to the base error text.
 * AddParametersToCommand copies DataParameter entries onto the base's current command as
 * SqlParameter objects. These overrides depend on base members (_currentCommand, DataParameters,
 * SetAndLogError, Handle) being set before they are called.
 */
using System;
using System.Data.SqlClient;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    public class DataConnectionMsSql: DataConnection
    {
        public DataConnectionMsSql(string                       connectionString, 
                                   DataConnectionProxy          connectionProxy, 
                                   System.Data.StateChangeEventHandler stateChangeEvent,
                                   DataIniParameters            iNIParameters, 
                                   DataErrorLogAndInfo          lastErrorInfo,
                                   ITaskQueue                   dataTaskQueue):
                   base(connectionString, connectionProxy, iNIParameters, lastErrorInfo, dataTaskQueue)        
        {
            // The base constructor has already run, so _connectionStringProcessed is available
            // here. SqlConnectionStringBuilder parses it into keywords, the builder is kept in
            // _stringBuilder, and its rebuilt text opens the connection.
            this._stringBuilder = new SqlConnectionStringBuilder(_connectionStringProcessed);
            _connection = new SqlConnection(_stringBuilder.ToString());
            // A null handler is not subscribed, so a connection can be built without state
            // notifications.
            if (stateChangeEvent != null)
            {
                this._stateChangeEvent = stateChangeEvent;
                this._connection.StateChange += _stateChangeEvent;
            }
        }

        #region Helper Methods
        protected override string GetDescriptionFromException(System.Data.Common.DbException exc)
        {
            // The base description comes first. For a SqlException, one line per error follows the
            // "MsSQL Info:" header; two errors give "Index #0: Error: ..." then "Index #1: Error:
            // ...". Any other DbException returns only the base text.
            System.Text.StringBuilder description = new System.Text.StringBuilder(base.GetDescriptionFromException(exc));

            SqlException sqlExc = exc as SqlException;
            if (sqlExc != null)
            {
                description.Append("MsSQL Info: \n");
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

        protected override   int AddParametersToCommand(System.Collections.Generic.List<DataParameter> parameters)
        {
            int nError = 0;

            // A null argument falls back to the object's own DataParameters list.
            System.Collections.Generic.List<DataParameter> dataParameters = parameters == null ? DataParameters:parameters;

            // Clearing first keeps parameters from an earlier call on the same command from being
            // sent again.
            _currentCommand.Parameters.Clear();
            foreach(DataParameter parameter in dataParameters)
            {
                SqlParameter param = new SqlParameter();
                param.ParameterName = parameter.ParameterName;
                param.Value = parameter.ParameterValue;
                switch (parameter.ParameterType)
                {
                    case DataParameterType.eDataNVarChar :
                        param.SqlDbType = System.Data.SqlDbType.NVarChar;
                        break;
                    case DataParameterType.eDataNChar :
                        param.SqlDbType = System.Data.SqlDbType.NChar;
                        break;
                    case DataParameterType.eDataVarChar :
                        param.SqlDbType = System.Data.SqlDbType.VarChar;
                        break;
                    case DataParameterType.eDataChar :
                        param.SqlDbType = System.Data.SqlDbType.Char;
                        break;
                    // These types leave SqlDbType unset, so SqlParameter infers the database type
                    // from the value: an int gives Int and a double gives Float.
                    case DataParameterType.eDataDefault :
                    case DataParameterType.eDataInteger :
                    case DataParameterType.eDataDouble :
                    default:
                        break;
                }

                // A failed Add is logged with code 4 and the loop continues. The remaining
                // parameters are still added, and the method returns 4 if any Add failed,
                // otherwise 0.
                try
                {
                    _currentCommand.Parameters.Add(param);
                }catch (System.ArgumentException exc)
                {
                    nError = 4;
                    SetAndLogError("AddParametersToCommand", "", this.Handle, exc.Message, 4);
                }
            }

            return nError;
        }

        #endregion Helper Methods
    }
}
