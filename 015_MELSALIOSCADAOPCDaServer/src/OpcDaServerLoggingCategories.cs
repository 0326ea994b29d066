namespace MELSALIO.SCADA.OPC.DaServer
{
	/// <summary>
	/// Logging category definitions for the SharpOPC Data Access server.
	/// </summary>
	public class OpcDaServerLoggingCategories
	{
		/// <summary>
		/// The logging category for OPC DA API calls.
		/// </summary>
		public const string OpcDaServerCOMApi = "OpcDaServerCOMApi";

		/// <summary>
		/// Data callback tracing (IAdviseSink).
		/// </summary>
		public const string OpcDaDataCallback = "OpcDaDataCallback";

		/// <summary>
		/// Browse tracing, OPC DA 2.05
		/// </summary>
		public const string OpcDaBrowse205 = "OpcDaBrowse205";

		/// <summary>
		/// Browse tracing, OPC DA 3.0
		/// </summary>
		public const string OpcDaBrowse300 = "OpcDaBrowse300";

		/// <summary>
		/// Server general tracing.
		/// </summary>
		public const string OpcDaServer = "OpcDaServer";

		/// <summary>
		/// OPC Group tracing.
		/// </summary>
		public const string OpcDaGroup = "OpcDaGroup";
	}
}
