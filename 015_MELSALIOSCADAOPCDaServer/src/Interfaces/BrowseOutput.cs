/*
 * Result holder that pairs a continuation-point string with an array of browse elements; both are
 * set once in the constructor and cannot change afterwards.
 */
namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal class BrowseOutput
    {
        public string ContinuationPoint { get; private set; }
        public OpcBrowseElementInternal[] BrowseElements { get; private set; }

        public BrowseOutput(string continuationPoint, OpcBrowseElementInternal[] browseElements)
        {
            ContinuationPoint = continuationPoint;
            BrowseElements = browseElements;
        }
    }
}
