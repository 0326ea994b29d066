using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// This class is used to accumulate the data ready status from single cluster and provide a merged status across all single 
    /// cluster. The merged status should imply if any their is no data ready anywhere, some data ready somewhere or all data ready.
    /// </summary>
    internal class StatusAccumulator
    {
        /// <summary>
        /// Holds the latest merged status per cluster; keys are fixed at construction.
        /// </summary>
        private Dictionary<ISingleClusterDataAccess, DataReadyType> _clusterDataReadyTypes = new Dictionary<ISingleClusterDataAccess, DataReadyType>();

        /// <summary>
        /// The constructor of the class that takes in an input of a list of single clusters.
        /// </summary>
        /// <param name="singleClusters"></param>
        public StatusAccumulator(List<ISingleClusterDataAccess> singleClusters)
        {
            // Every cluster starts at NO_DATA; duplicate clusters in the list collapse to one key.
            foreach (var cluster in singleClusters)
            {
                _clusterDataReadyTypes[cluster] = DataReadyType.NO_DATA;
            }
        }

        /// <summary>
        /// Returns the accumulated status. When all clusters report the same
        /// status, that status is returned; when they differ, SOME_DATA is returned.
        /// </summary>
        public DataReadyType Status
        {
            get
            {
                // With no clusters the result is NO_DATA. Example: NO_DATA and ADD_MOVE give
                // SOME_DATA; two ADD_MOVE give ADD_MOVE.
                DataReadyType status = DataReadyType.NO_DATA;
                bool firstIteration = true;

                foreach (DataReadyType type in _clusterDataReadyTypes.Values)
                {
                    // process first iteration differently because the self-merge does not need anything to be done
                    if (!firstIteration)
                    {
                        switch (type)
                        {
                            case DataReadyType.NO_DATA:
                                if (status == DataReadyType.ADD_MOVE)
                                    status = DataReadyType.SOME_DATA;
                                break;
                            case DataReadyType.ADD_MOVE:
                                if (status == DataReadyType.NO_DATA)
                                    status = DataReadyType.SOME_DATA;
                                break;
                            case DataReadyType.SOME_DATA:
                                status = DataReadyType.SOME_DATA;
                                break;
                        }
                    }
                    else
                    {
                        status = type;
                        firstIteration = false;
                    }

                    // return immediately when SOME_DATA observed because we already know the final value will be SOME_DATA
                    if (status == DataReadyType.SOME_DATA)
                        break;
                }

                return status;
            }
        }

        /// <summary>
        /// Resets every status but keeps the set of clusters; ToList avoids changing the dictionary
        /// while enumerating its keys.
        /// </summary>
        public void Clear()
        {
            foreach (var cluster in _clusterDataReadyTypes.Keys.ToList())
            {
                _clusterDataReadyTypes[cluster] = DataReadyType.NO_DATA;
            }
        }

        /// <summary>
        /// The cluster must have been passed to the constructor; an unknown cluster throws
        /// KeyNotFoundException.
        /// </summary>
        public void Merge(DataReadyType status, ISingleClusterDataAccess singleCluster)
        {
            var oldStatus = _clusterDataReadyTypes[singleCluster];
            _clusterDataReadyTypes[singleCluster] = GetNewDataReadyType(oldStatus, status);
        }

        /// <summary>
        /// Core accumulation logic of the status.
        /// The new status replaces the old one, except that SOME_DATA
        /// does not replace ADD_MOVE.
        /// </summary>
        private static DataReadyType GetNewDataReadyType(DataReadyType oldType, DataReadyType newType)
        {
            // Keeping ADD_MOVE stops a later partial update from hiding a pending add or move for
            // that cluster.
            var mergedType = newType;

            if (newType == DataReadyType.SOME_DATA && oldType == DataReadyType.ADD_MOVE)
            {
                // Case ADD_MOVE + SOME_DATA
                mergedType = DataReadyType.ADD_MOVE;
            }

            return mergedType;
        }
    }
}
