/*
 * Fetches event rows for one tag on one cluster between a start time and an end time, as a task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
	public interface IEventQuery
    {
        ITask<IEnumerable<DataRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end);
    }
}
