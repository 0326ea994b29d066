/*
 * Recognizes branch item IDs of the form #cluster or #cluster.equipment.path, case-insensitively,
 * and splits them into cluster and equipment names.
 */
using System.Text.RegularExpressions;

namespace MELSALIO.SCADA.OPC.DaServer
{
    class BranchInfo
    {
        /// <summary>
        /// Cluster and each equipment segment start with a word character and may then contain word
        /// characters and backslashes; for example "#Plant1.Area.Pump" gives cluster Plant1 and
        /// equipment Area.Pump.
        /// </summary>
        private static readonly Regex _branchItemIDSyntax = new Regex(
            string.Format(
                "^\\{0}(?<{1}>{2})(\\.(?<{3}>{4}))?$",
                "#",
                "cluster",
                "(\\w|_)(\\w|_|\\\\)*",
                "equipment",
                "((\\w|_)(\\w|_|\\\\)*)(\\.(\\w|_)(\\w|_|\\\\)*)*"),
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public global::System.String ClusterName { get; private set; }

        public global::System.String EquipmentName { get; private set; }

        protected BranchInfo(string cluster, string equipment)
        {
            ClusterName = cluster;
            EquipmentName = equipment;
        }

        public static global::MELSALIO.SCADA.OPC.DaServer.BranchInfo TryCreateFromItemID(global::System.String itemID)
        {
            if (itemID == null)
            {
                return null;
            }

            var match = _branchItemIDSyntax.Match(itemID);
            var clusterName = match.Groups["cluster"].ToString();
            var equipmentName = match.Groups["equipment"].ToString();
            // An ID that does not match leaves the cluster group empty, so null is returned;
            // equipment is an empty string when no dotted part follows the cluster.
            return (clusterName != string.Empty) ? new BranchInfo(clusterName, equipmentName) : null;
        }
    }
}
