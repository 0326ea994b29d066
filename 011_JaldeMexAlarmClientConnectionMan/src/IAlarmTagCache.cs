/*
 * Declares a releasable alarm tag cache that processes OPC subscription events, answers filtered
 * queries and record-number lookups, and announces configuration updates. It also declares the
 * internal services a cache draws on to refresh itself: fetching alarm configuration for outdated
 * alarm ids, reading raw data tables by name, and obtaining and relinquishing leases.
 */
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    public interface IAlarmTagCache : IReleasable
    {
        Torleren.Platform.Tasks.IRegisterTaskCallback<ConfigUpdatedEventArgs> ConfigUpdated { get; }
        ITask<ProcessOpcEventTaskCompletedArgs> ProcessOpcEvent(SubscriptionEventInfo[] eventInfos);

        ITask<QueryEventTaskCompletedArgs> Query(IDataAccessFilterEngine filterEngine, bool waitForUpdate, UInt64 queryId = 0);
        ITask<int> GetNextRecordNumber(IDataAccessFilterEngine filterEngine, int currentRecord);
        ITask<int> GetRecordNumberByTag(string tag);
    }

    internal interface IAlarmTagCacheRefreshServices
    {
      
        ITask<IDataReadyEventArgs> GetAlarmConfiguration(int[] outdatedAlarms, string rowFilterString, FieldInfoTypes types, IEnumerable<string> additionalFields);
        ITask<IDictionary<string, DataTable>> GetRawDataTables(IEnumerable<string> tableNames);
        ITask<ObtainLeaseArgs> ObtainLease();
        ITask RelinquishLease(int leaseId);
    }
}
