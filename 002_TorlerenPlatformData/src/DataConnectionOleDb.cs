/*
 * Wraps an OLE DB connection for the shared DataConnection base. The constructor builds an
 * OleDbConnection from the base's processed connection string and can attach a state-change
 * handler. GetDescriptionFromException appends each OLE DB error to the base description.
 * AddParametersToCommand rebuilds the base's current command parameters from DataParameter
 * entries, mapping them to OleDbType values. Both overrides rely on base state such as
 * _currentCommand and DataParameters.
 */
using System;
using System.Data.OleDb;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    public class DataConnectionOleDb: DataConnection
    {
        public DataConnectionOleDb(string                       connectionString, 
                                   DataConnectionProxy          connectionProxy, 
                                   System.Data.StateChangeEventHandler stateChangeEvent,
                                   DataIniParameters            iNIParameters, 
                                   DataErrorLogAndInfo          lastErrorInfo,
                                   ITaskQueue                   dataTaskQueue):
                   base(connectionString, connectionProxy, iNIParameters, lastErrorInfo, dataTaskQueue)        
        {
            // _connectionStringProcessed comes from the base constructor, which has already run.
            // It is parsed by OleDbConnectionStringBuilder, kept in _stringBuilder, and turned
            // back into the string that opens the connection.
            this._stringBuilder = new OleDbConnectionStringBuilder(_connectionStringProcessed);
            _connection = new OleDbConnection(_stringBuilder.ToString());
            // No subscription happens for a null handler.
            if (stateChangeEvent != null)
            {
                this._stateChangeEvent = stateChangeEvent;
                this._connection.StateChange += _stateChangeEvent;
            }
        }

        #region Helper Methods
        protected override string GetDescriptionFromException(System.Data.Common.DbException exc)
        {
            // The base description is kept and, for an OleDbException, an "OleDb Info:" block is
            // added with lines such as "Index #0: Error: ..." for each error. Any other
            // DbException leaves the base text unchanged.
            System.Text.StringBuilder description = new System.Text.StringBuilder(base.GetDescriptionFromException(exc));

            OleDbException sqlExc = exc as OleDbException;
            if (sqlExc != null)
            {
                description.Append("OleDb Info: \n");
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

            // A null list means the object's own DataParameters are used.
            System.Collections.Generic.List<DataParameter> dataParameters = parameters == null ? DataParameters:parameters;

            // Old parameters are removed first. OLE DB matches parameters to placeholders by
            // position, so the list order matters.
            _currentCommand.Parameters.Clear();
            foreach(DataParameter parameter in dataParameters)
            {
                OleDbParameter param = new OleDbParameter();
                param.ParameterName = parameter.ParameterName;
                param.Value = parameter.ParameterValue;
                // The Unicode types map to OLE DB's VarWChar and WChar. eDataInteger and
                // eDataDefault are not listed, so their OleDbType is inferred from the assigned
                // value; an int value gives Integer.
                switch (parameter.ParameterType)
                {
                    case DataParameterType.eDataDouble :
                        param.OleDbType = System.Data.OleDb.OleDbType.Double;
                        break;
                    case DataParameterType.eDataNVarChar :
                        param.OleDbType = System.Data.OleDb.OleDbType.VarWChar;
                        break;
                    case DataParameterType.eDataNChar :
                        param.OleDbType = System.Data.OleDb.OleDbType.WChar;
                        break;
                    case DataParameterType.eDataVarChar :
                        param.OleDbType = System.Data.OleDb.OleDbType.VarChar;
                        break;
                    case DataParameterType.eDataChar :
                        param.OleDbType = System.Data.OleDb.OleDbType.Char;
                        break;
                    case DataParameterType.eDataDefault :
                        break;
                }

                // Each failed Add is logged with code 4 and skipped. The loop continues, and 4 is
                // returned if any parameter failed, otherwise 0.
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
