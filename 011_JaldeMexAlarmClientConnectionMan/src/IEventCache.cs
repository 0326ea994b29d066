using System;
using System.Collections.Generic;
using System.Data;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
  /// <summary>
  /// Provides access to history events for all managed servers
  /// </summary>
  public interface IEventCache : JaldeMex.Alarm.Client.Model.Interfaces.IReleasable
  {
    /// <summary>
    /// Gets any historical events available for the given data point within the given time range
    /// </summary>
    /// <param name="cluster">The cluster hosting the server on which the data point resides</param>
    /// <param name="tag">The data point for which to retrieve historical events</param>
    /// <param name="start">The start of the time range for which to retrieve historical events</param>
    /// <param name="end">The end of the time range for which to retrieve historical events</param>
    ITask<IEnumerable<DataRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end);
  }
}
