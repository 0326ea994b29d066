/*
 * Keeps browse results that did not fit in one reply under generated continuation-point names and
 * hands them out in batches. A name stays valid until ConsumeContinuationPoint takes its last
 * element, which removes the entry.
 */
using System.Collections.Generic;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
namespace MELSALIO.SCADA.OPC.DaServer
{
    internal class BrowseContinuationPoints
    {
        private readonly Dictionary<string, Queue<OpcBrowseElementInternal>> _continuationPoints;
        private long _suffix;
        public BrowseContinuationPoints()
        {
            _continuationPoints = new Dictionary<string, Queue<OpcBrowseElementInternal>>();
            _suffix = 0;
        }
        public string CreateContinuationPoint(string itemID,Queue<OpcBrowseElementInternal> remainingBrowseElements)
        {
            // Null means nothing is left, so no continuation point is handed back.
            if (remainingBrowseElements == null || remainingBrowseElements.Count == 0)
            {
                return null;
            }
            var continuationPoint = GenerateUniqueContinuationPointName(itemID);
            _continuationPoints.Add(continuationPoint, remainingBrowseElements);
            return continuationPoint;
        }
        public OpcBrowseElementInternal[] ConsumeContinuationPoint(string continuationPoint, uint maxCount, out bool hasMore)
        {
            // Unknown or already exhausted names give null with hasMore false.
            if (!_continuationPoints.ContainsKey(continuationPoint))
            {
                hasMore = false;
                return null;
            }
            var remainingElements = _continuationPoints[continuationPoint];
            var elementsToReturn = new List<OpcBrowseElementInternal>();
            // Example: with 5 queued and maxCount 2, calls return 2, 2, then 1 with hasMore false.
            // A maxCount of 0 returns an empty array and keeps the entry.
            for (var i = 0u; remainingElements.Count > 0 && i < maxCount; i++)
            {
                elementsToReturn.Add(remainingElements.Dequeue());
            }
            hasMore = remainingElements.Count > 0;
            if (!hasMore)
            {
                _continuationPoints.Remove(continuationPoint);
            }
            return elementsToReturn.ToArray();
        }
        private string GenerateUniqueContinuationPointName(string itemID)
        {
            var prefix = string.IsNullOrWhiteSpace(itemID) ? "Root" : itemID;
            // The counter grows on every call, so repeated points for one item still get distinct
            // keys for Add.
            return $"{prefix}_CP_{_suffix++}";
        }
    }
}
