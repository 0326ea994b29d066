using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
  /// <summary>
  /// Implementation of AlarmListCountResults
  /// </summary>
  public class AlarmCountResults : IAlarmCountResults
  {
    /// <summary>
    /// Create an instance of AlarmListCountResults
    /// </summary>
    /// <param name="recordCount">Number of records as determined by server</param>
    /// <param name="unackHighestPriority">Number of unacknowledged alams of highest priority</param>
    /// <param name="countState">The state of the count when last notification was called</param>
    public AlarmCountResults(int recordCount, int unackHighestPriority, DataCountState countState)
    {
      this.RecordCount = recordCount;
      this.UnackHighestPriority = unackHighestPriority;
      this.CountState = countState;
    }

    /// <summary>
    /// The number of records for this count
    /// </summary>
    public int RecordCount { get; private set; }

    /// <summary>
    /// The total number of cuckkonwkledged alarms of the highest priority for this count
    /// </summary>
    public int UnackHighestPriority { get; private set; }

    /// <summary>
    /// The state of DataCount whent the result was returned
    /// </summary>
    public DataCountState CountState { get; private set; }

  }

  /// <summary>
  /// Implementation of a generic Alarm Count that can use any DataCount product.
  /// </summary>
  public abstract class AlarmCount : BaseReleasable, IAlarmCount
  {
    IDataCount _dataCount; //The IDataCount that this class uses to obtain count data

    /// <summary>
    /// Initialize a newly created AlarmCount instance.
    /// </summary>
    /// <param name="taskQueue">The task queue for executing async methods</param>
    /// <param name="alarmFilter">The filter that the count is derived from</param>
    /// <param name="identity">an object that uniquely identifies this count</param>
    public AlarmCount(ITaskQueue taskQueue, IAlarmFilter alarmFilter, string identity)
      : base(true)
    {
      this.TaskQueue = taskQueue;
      _dataCount = null;
      this.Filter = alarmFilter;
      // -1 counts mean no count has been received yet.
      this.Results = new AlarmCountResults(-1, -1, DataCountState.ReceivingNotifications);

      if (this.Filter != null)
      {
        // A count with no filter gets an empty identity and registers for no filter events.
        this.Identity = identity;

        this.Filter.FilterModified.Register(this.TaskQueue, OnFilterModifiedEvent);
        this.Filter.FilterUnsubscribed.Register(this.TaskQueue, OnFilterUnsubscribedEvent);
      }
      else
        this.Identity = String.Empty;
    }

    #region Properties

    /// <summary>
    /// The identify for this count. The AlarmCountManager will use this identify.
    /// </summary>
    public string Identity { get; private set; }

    /// <summary>
    /// The task queue used by this object
    /// </summary>
    public ITaskQueue TaskQueue { get; private set; }

    /// <summary>
    /// The results from the last count refresh/notification.
    /// </summary>
    public IAlarmCountResults Results { get; private set; }

    /// <summary>
    /// The filter that this count is deriving its data with. Consumers should not modify this data.
    /// </summary>
    protected IAlarmFilter Filter { get; private set; }
    #endregion
    #region Methods

    /// <summary>
    /// Assigns a new dataCount for this AlarCount instance. It will assume the responsiblity for releasing
    /// the object.
    /// </summary>
    /// <param name="dataCount">The dataCount to assign</param>
    public void AssignNewDataCount(IDataCount dataCount)
    {
      if (_isValid)
      {
        if (_dataCount != null)
        {
          // Unregister before release so a late notification from the old count cannot overwrite
          // the reset results below.
          _dataCount.CountChanged.Unregister(ReceivedCountChangedEvent);
          ITask task = _dataCount.Release();
          if (task != null)
          {
            task.Enqueue();
          }
        }
        // A ServerUnavailable state is kept across the swap. Any other state is reset to
        // ReceivingNotifications. The counts always go back to -1.
        if (this.Results != null && this.Results.CountState == DataCountState.ServerUnavailable)
        {
          this.Results = new AlarmCountResults(-1, -1, this.Results.CountState);
        }
        else
        {
          this.Results = new AlarmCountResults(-1, -1, DataCountState.ReceivingNotifications);
        }
        _dataCount = dataCount;
        if (_dataCount != null)
        {
          _dataCount.CountChanged.Register(this.TaskQueue, ReceivedCountChangedEvent);
          // Initialize is given the current filter, which is null after release. The task is
          // enqueued without being awaited.
          _dataCount.Initialize(this.Filter).Enqueue();
        }
      }
      else if (dataCount != null)
      {
        // After release, a count passed in is still released because this object owns it once it
        // is handed over.
        dataCount.Release().Enqueue();
      }
    }

    /// <summary>
    /// Release any resources associated with this instance
    /// </summary>
    public override ITask Release()
    {
      if (!_isValid)
      {
        return null;
      }
      return new IterativeTask(this.TaskQueue, ReleaseTasks);
    }

    private IEnumerator<ITask> ReleaseTasks(IterativeTask task)
    {
      if (_isValid)
      {
        // Cleared first so that filter and count events queued before the release are ignored by
        // the handlers below.
        _isValid = false;

        // unregister from the filter events and release the Filter
        if (this.Filter != null)
        {
          // Only FilterModified is unregistered here; the FilterUnsubscribed registration made in
          // the constructor stays in place.
          this.Filter.FilterModified.Unregister(OnFilterModifiedEvent);
          this.Filter = null;
        }

        if (_dataCount != null)
        {
          _dataCount.CountChanged.Unregister(ReceivedCountChangedEvent);
          ITask releaseTask = _dataCount.Release();
          _dataCount = null;

          yield return releaseTask;
        }
      }
    }

    /// <summary>
    /// Check if dataCount is not null
    /// </summary>
    /// <returns>true if not null</returns>
    protected bool HasDataCount()
    {
      return _dataCount != null;
    }

    /// <summary>
    /// Handle the Filter Modified Event by refreshing the filter on the count. Also sets the CountState
    /// to one that should cause a refresh.
    /// </summary>
    /// <param name="args">Arguments from the event</param>
    protected void OnFilterModifiedEvent(FilterModifiedEventArgs args)
    {
      if (_isValid)
      {
        LoggingHelper.WriteLog(LoggingConstraint.Create(30,
                                                        System.Diagnostics.TraceEventType.Information,
                                                        "ConnectionManager"),
                               LoggingHelper.FormattedMethodName("AlarmCount.OnFilterModifiedEvent"),
                               FormatHelper.Create(" filter=({0}:{1})", args.Sender.Type, args.Sender.RowFiltersAsString != null ? args.Sender.RowFiltersAsString : "<null>")
                              );

        ReceivedFilterModifiedEvent(args);

        // AlarmSummary requests a refresh to get its data. Need to invalidate the count and set state either
        // for connected or not connected.
        // The way AlarmList and WatchList handle the FilterModified event will generate an event back with
        // the valid state which will update all counts. AlarmSummary approach does not do this as it isn't
        // listening to this event.
        // This event only occurs when the selected entries in the filter change by deselecting an area or equipment.
        // Session changes do not cause this event to occur.
        this.Results = new AlarmCountResults(this.Results.RecordCount, this.Results.UnackHighestPriority, DataCountState.ReceivingNotifications);
      }
    }

    /// <summary>
    /// Handle the Filter Unsubscribed event
    /// </summary>
    /// <param name="args">Arguments from the event</param>
    protected void OnFilterUnsubscribedEvent(FilterModifiedEventArgs args)
    {
      if (_isValid)
      {
        LoggingHelper.WriteLog(LoggingConstraint.Create(30,
                                                        System.Diagnostics.TraceEventType.Information,
                                                        "ConnectionManager"),
                               LoggingHelper.FormattedMethodName("AlarmCount.OnFilterUnsubscribedEvent"),
                               FormatHelper.Create(" filter=({0}:{1})", args.Sender.Type, args.Sender.RowFiltersAsString != null ? args.Sender.RowFiltersAsString : "<null>")
                              );

        ReceivedFilterUnsubscribedEvent();
      }
    }

    /// <summary>
    /// Handle the gettting new count updates from the Data Count object through notifications
    /// </summary>
    /// <param name="args">Arguments from the event</param>
    protected virtual void ReceivedCountChangedEvent(IDataCountChangedEventArgs args)
    {
      if (args == null)
      {
        // A null args is rejected even after release, before the validity check.
        throw new ArgumentNullException("AlarmCount.OnCountChangedEvent(): A null reference of args were passed. ");
      }
      if (_isValid)
      {
        this.Results = new AlarmCountResults(args.NewCount, args.UnackHighestPriority, args.State);
      }
    }
    #endregion
    #region Abstract Members
    /// <summary>
    /// An deriving class should should implement this to handle the OnFilterModifiedEvent event in order
    /// to supply a filter to the AssignNewDataCount method when appropriate.
    /// </summary>
    /// <param name="args">Arguments from the event</param>
    protected abstract void ReceivedFilterModifiedEvent(FilterModifiedEventArgs args);

    /// <summary>
    /// An deriving class should should implement this to handle the OnFilterUnsubscribedEvent event in order
    /// to stop any active DataCount when appropriate.
    /// </summary>
    protected abstract void ReceivedFilterUnsubscribedEvent();
    #endregion
  }

  /// <summary>
  /// The AlarmCountManager class is a generic collection for maintaining AlarmCount's, which are separate from
  /// AlarmViews and are used to quickly obtain the number of records that an alarm object has.
  /// </summary>
  /// <typeparam name="TAlarmCount">Any class that implements IAlarmCount.</typeparam>
  public class AlarmCountManager<TAlarmCount> where TAlarmCount : class, IAlarmCount
  {
    // the consumer may create a count multiple times because it was actually used on several different consumer 
    // classes. We don't want to create a seperate count for each of these consumers. Therefore we will use identity to check for this.
    Dictionary<string, TAlarmCount> _alarmCountsByIdentity;

    // The dictionary to resolve counts by alias
    Dictionary<string, TAlarmCount> _alarmCountsByAlias;

    /// <summary>
    /// Initializes an instance of AlarmCountManager
    /// </summary>
    public AlarmCountManager()
    {
      _alarmCountsByIdentity = new Dictionary<string, TAlarmCount>();
      _alarmCountsByAlias = new Dictionary<string, TAlarmCount>();
    }

    /// <summary>
    /// Locate an IAlarmCount by its alias
    /// </summary>
    /// <param name="alias">The alias for the count</param>
    /// <returns>The count if found or null if not</returns>
    public TAlarmCount LocateByAlias(string alias)
    {
      TAlarmCount count = null;
      if (alias != null)
      {
        _alarmCountsByAlias.TryGetValue(alias, out count);
      }
      return count;
    }
    /// <summary>
    /// Locate by identity.  The consumer (AlarmList ..) should use this to see if they should create their own count or
    /// use somebody elses count.
    /// </summary>
    /// <param name="identity">the identity value of the count</param>
    /// <returns>located IAlarm count or null if not found</returns>
    public TAlarmCount LocateByIdentity(string identity)
    {
      TAlarmCount alarmCount = null;
      if ( identity != null &&            
           _alarmCountsByIdentity.TryGetValue( identity, out alarmCount))
      {
        return alarmCount;
      }
      return null;
    }

    /// <summary>
    /// Add an IAlamCount to the manager
    /// </summary>
    public bool Add( TAlarmCount alarmCount)
    {
      // now add it
      if( alarmCount != null )
      {
        string identity = alarmCount.Identity;
        // A duplicate identity is not replaced. The first count added keeps the slot and false is
        // returned, so callers should use LocateByIdentity to share it.
        if (identity != null && 
            !_alarmCountsByIdentity.ContainsKey(identity))
        {
          _alarmCountsByIdentity.Add(identity, alarmCount);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Remove the IAlarmCount from the manager.
    /// </summary>
    public bool Remove(TAlarmCount alarmCount)
    {      
      // This throws if alarmCount is null. The method returns true when either the identity entry
      // or at least one alias entry was removed.
      bool removed = _alarmCountsByIdentity.Remove(alarmCount.Identity);
      List<string> aliasesToRemove = new List<string>();
      // Aliases are collected first because removing from a Dictionary while enumerating it would
      // throw.
      foreach (var kv in _alarmCountsByAlias)
      {
        if (kv.Value == alarmCount)
        {
          aliasesToRemove.Add(kv.Key);
        }
      }
      foreach (string aliase in aliasesToRemove)
      {
        removed = true;
        _alarmCountsByAlias.Remove(aliase);
      }
      return removed;
    }

    /// <summary>
    /// Add an IAlarmCount to the alias table
    /// </summary>
    public void AddAlias(string alias, TAlarmCount alarmCount)
    {
      // The first count added for an alias wins and later ones are silently ignored. A null alias
      // throws from the Dictionary.
      if (!_alarmCountsByAlias.ContainsKey(alias))
      {
        _alarmCountsByAlias.Add(alias, alarmCount);
      }
    }
  }
}
