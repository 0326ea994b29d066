/*
 * Holds model-wide settings: the default time sort field and direction, kept separately for CAE
 * filters, the query row limit, the locale, the SOE time range and the list of clusters.
 */
using System.Collections.ObjectModel;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmModelConfiguration
    {
        SortingDirection DefaultTimeSortingMode { get; set; }
        string DefaultTimeSortingField { get; set; }
        SortingDirection DefaultTimeSortingModeCAE { get; set; }
        string DefaultTimeSortingFieldCAE { get; set; }

        ReadOnlyCollection<IAlarmClusterConfiguration> Clusters { get; }

        string SystemXmlPath { get; set; }

        string CurrentProcessCluster { get; set; }

        int QueryRowLimit { get; set; }

        int DefaultLocaleId { get; set; }

        int DefaultSoeTimeRangeDays { get; set; }

        bool RemoteNetworkingEnabled { get; set; }

        /// <summary>
        /// Clusters is a read-only collection, so clusters are added through AddCluster and found
        /// by name through FindCluster.
        /// </summary>
        IAlarmClusterConfiguration AddCluster(string clusterName);

        IAlarmClusterConfiguration FindCluster(string clusterName);
    }
}
