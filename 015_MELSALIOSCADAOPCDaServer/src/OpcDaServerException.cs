/*
 * Exception that carries an OpcError. The base message is the enum's ToString text, and an
 * optional extra message is kept apart in ErrorMessage, which stays empty unless the second
 * constructor supplies one.
 */
using System;

namespace MELSALIO.SCADA.OPC.DaServer
{
    [Serializable]
    public class OpcDaServerException : ApplicationException
    {
        private readonly OpcError _error;

        private readonly string _errorMsg = "";

        public OpcDaServerException(OpcError error)
            : base(error.ToString())
        {
            _error = error;
        }

        public OpcDaServerException(OpcError error, string errorMsg)
            : base(error.ToString())
        {
            _error = error;

            _errorMsg = errorMsg;
        }

        public OpcError Error
        {
            get { return _error; }
        }

        public string ErrorMessage
        {
            get { return _errorMsg; }
        }

    }
}
