using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
  /// <summary>
  /// Implementation of Alarm View.  This provides the data for Alarm.
  /// </summary>
  internal class AlarmView : BaseReleasable, IAlarmView, IBindableView
  {
    /// <summary>
    /// create the AlarmView instance.
    /// </summary>
    /// <param name="alarmFilter">The alarm filter to use for this view</param>
    /// <param name="manager">The Alarm Data managere used to populate view</param>
    /// <param name="queue">The task queue for use with view</param>
    public AlarmView(IAlarmFilter alarmFilter
                   , IAlarmViewManager manager
                   , ITaskQueue queue)
      : base(true)
    {
      // When the filter is null no FilterModified registration is made, so filter edits never
      // reach OnFilterChange until a filter is assigned through the Filter property.
      _viewManager = manager;
      _taskQueue = queue;
      _alarmFilter = alarmFilter;
      if (_alarmFilter != null)
      {
        _alarmFilter.FilterModified.Register(_taskQueue, OnFilterChange);
      }
    }

    /// <summary>
    /// Return the current session.  Used primarily for Unit Testing but may find other uses.
    /// The session can change during failover
    /// </summary>
    public IUserConnectionSession Session
    {
      get
      {
        if (_viewManager != null)
        {
          return _viewManager.Session;
        }
        return null;
      }
      set
      {
        // Assigning the session already in use, or assigning one after release, does nothing. The
        // swap itself runs later on the task queue, so Session still returns the old value right
        // after the setter returns.
        if (_isValid && 
            Session != value)
        {
          // The task is enqueued without being awaited. UpdateSessionTasks checks the session and
          // validity again because the view may be released or the session may change before the
          // task runs.
          new IterativeTask(_taskQueue, 
                            t => UpdateSessionTasks(value)
                           ).Enqueue();
        }
      }
    }

    /// <summary>
    /// Retrieve the Rows available in the view.  This will return the full set of rows even if 
    /// the data has not been completely read into the alarm system.  Consumers should implement 
    /// mechanisms to read the state of the View and if a refresh is needed.
    /// Do not retain a reference to the rows list;
    /// </summary>
    public virtual IList Rows
    {
      get
      {
        return _rows;
      }
    }

    /// <summary>
    /// The filter used by this view.  Assigning a new filter moves the filter change registration
    /// to the new filter and notifies the view of the change.
    /// </summary>
    public virtual IAlarmFilter Filter
    {
      get
      {
        return _alarmFilter;
      }
      set
      {
        if (_isValid)
        {
          if (_alarmFilter != null)
          {
            // Unregister from the old filter first so that edits to a filter no longer used by
            // this view stop triggering OnFilterChange.
            _alarmFilter.FilterModified.Unregister(OnFilterChange);
          }
          _alarmFilter = value;
          if (_alarmFilter != null)
          {
            _alarmFilter.FilterModified.Register(_taskQueue, OnFilterChange);
          }
          // The view is notified even when the new filter is null, so a derived view can react to
          // the filter being cleared.
          OnFilterChange(new FilterModifiedEventArgs(_alarmFilter));
        }
      }
    }

    /// <summary>
    /// Return an interface to alarm fields at the supplied index in the list.  The object returned is a new instance
    /// suitable for independant access.
    /// </summary>
    /// <param name="index">index into list</param>
    /// <returns>the fields for the alarm</returns>
    public virtual IAlarmRow this[int index]
    {
      get
      {
        // Out-of-range or negative indexes, and a view without rows, give null rather than an
        // exception. Each call wraps the row in a new AlarmRow.
        if (Rows != null &&
            index >= 0 &&
            index < Rows.Count)
        {
          return GetAlarmFieldsFromRow(Rows[index]);
        }
        return null;
      }
    }

    /// <summary>
    /// Return an enumerable object of rows.  The returned item is suitable for use with linq queries.
    /// </summary>
    /// <param name="start">start index of rows to return</param>
    /// <param name="count">desired number of rows</param>
    /// <returns></returns>
    public IEnumerable PickRows(int start, int count)
    {
      IEnumerable<DataRow> enumerable = null;
      var size = this.Rows != null ? this.Rows.Count : 0;
      if (Rows != null &&
          start >= 0 &&
          start < size)
      {
        // The cast assumes the bound rows implement IList<DataRow>. The Take count is clipped to
        // the rows left: with 10 rows, start 8 and count 5 it takes 2.
        enumerable = (_rows as IList<DataRow>).Skip(start)
                                              .Take(start + count > size ? size - start : count);
      }
      // Null is returned, not an empty sequence, when there are no rows or start is outside
      // 0..Count-1.
      return enumerable;
    }

    /// <summary>
    /// Request that the view be refreshed with the latest data.  Note that even if false is returned the view
    /// should be expected to return different data than the last read.
    /// </summary>
    public ITask<RefreshCompletedArgs> Refresh()
    {
      LoggingHelper.WriteLog(LoggingConstraint.Create(30, 
                                                      System.Diagnostics.TraceEventType.Information, 
                                                      "AlarmModel"), 
                             LoggingHelper.FormattedMethodName("AlarmView.Refresh"));
      // After release no task is created and null is returned, so callers must check the result
      // before enqueueing.
      if (_isValid)
      {
        return new IterativeTask<RefreshCompletedArgs>(_taskQueue, RefreshTasks);
      }
      return null;
    }

    /// <summary>
    /// Use refresh to retrieve current data
    /// </summary>
    /// <param name="task">task associated with this call.</param>
    /// <returns>enumeration of required tasks</returns>
    protected virtual IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task)
    {
      // The result defaults to "not successful", so it stays false when there is no manager or the
      // manager gives no task.
      task.Prop1 = new RefreshCompletedArgs(this, false);
      // State stays Reading until Bind sets it back to Available.
      State = AlarmViewState.Reading;
      if (_viewManager != null)
      {
        ITask<RefreshCompletedArgs> refreshTask = _viewManager.Refresh(this);
        if (refreshTask != null)
        {
          yield return refreshTask;
          // Success needs both a result object and a Result of true. A missing result counts as
          // failure.
          task.Prop1 = new RefreshCompletedArgs(this, refreshTask.Prop1 != null && refreshTask.Prop1.Result == true);
        }
      }
    }

    /// <summary>
    /// Given an object that corresponds to an item in the rows collection, a list specific class
    /// is returned.
    /// </summary>
    /// <param name="row">List rows object</param>
    /// <returns>Class specific to the underlying alarm list</returns>
    public IAlarmRow GetAlarmFieldsFromRow(Object row)
    {
      if ((row != null) && 
          ((row is DataRow) ||
          (row is DataRowView)))
      {
        return new AlarmRow(row);
      }
      return null;
    }

    /// <summary>
    /// Based upon current state return the number of records known to the view.  This number may
    /// be less than the total number of records available from the alarm system.
    /// </summary>
    /// <param name="ready">When true the number returned can be considered the latest update to the view; when false
    /// the view is updating.</param>
    /// <returns>number of records in view</returns>  
    public virtual int GetAvailableRecords(out bool ready)
    {
      // -1 means no manager is present. In that case ready is true because no update can be
      // pending.
      int value = -1;
      if (_viewManager != null)
      {
        value = _viewManager.GetAvailableRecords(out ready);
      }
      else
      {
        ready = true;
      }
      return value;
    }

    /// <summary>
    /// Return an object that other objects can use to register on the view ready event
    /// </summary>
    public virtual IRegisterTaskCallback<ViewReadyEventArgs> ViewReady
    {
      get { return _viewReady; }
    }

    /// <summary>
    /// Release the resources held by this view and its connection manager if there are no other users.
    /// </summary>
    public override ITask Release()
    {
      if (!_isValid)
      {
        return null;
      }
      // the release tasks need to be on the taskqueue.
      return new IterativeTask(_taskQueue, ReleaseTasks);
    }

    private IEnumerator<ITask> ReleaseTasks(IterativeTask task)
    {
      // Checked again on the queue because Release may be called twice before the first release
      // task runs. Only the first one gets past this point.
      if (!_isValid)
        yield break;

      // Cleared before the manager release is awaited, so refreshes, session changes and filter
      // changes made meanwhile are ignored.
      _isValid = false;

      _state = AlarmViewState.Reading;

      // AlarmViewManager is shared between other views.  It will release when the last view has released it.
      if (_viewManager != null)
      {
        // The shared manager counts its users, so this call only drops this view's use of it.
        ITask releaseTask = _viewManager.Release();
        if (releaseTask != null)
        {
          yield return releaseTask;
        }
      }

      // cleaing up misc stuff
      if (_alarmFilter != null)
      {
        _alarmFilter.FilterModified.Unregister(OnFilterChange);
        _alarmFilter = null;
      }
      if (_rows != null)
      {
        _rows = null;
      }
      // The queue is dropped last. After this point any task built from _taskQueue, such as a new
      // Refresh, would have no queue.
      _taskQueue = null;
    }

    /// <summary>
    /// This is called when there is a requst to add a filter.  Derived class should handle it.
    /// </summary>
    /// <param name="args">the modified event args</param>
    protected virtual void OnFilterChange(FilterModifiedEventArgs args)
    {
    }

    private AlarmViewState _state;
    private IAlarmFilter _alarmFilter;
    private IList _rows;
    protected ITaskQueue _taskQueue;
    private IAlarmViewManager _viewManager;
    private TaskEvent<ViewReadyEventArgs> _viewReady = new TaskEvent<ViewReadyEventArgs>();
    protected virtual IEnumerator<ITask> UpdateSessionTasks(IUserConnectionSession session)
    {
      // The Session setter only enqueues this task, so the conditions are checked again when it
      // runs.
      if (_viewManager != null &&
          _isValid && 
          Session != session)
      {
        // release old manager and create a new one with the session update.
        ITask task = _viewManager.UpdateSession(session);
        if (task != null)
        {
          yield return task;
        }
        // The view may have been released while the session update was awaited. In that case it
        // must not refresh.
        if (_isValid)
        {
          // Refresh already returns null for a released view, but the check above also skips the
          // log entry.
          ITask refreshTask = Refresh();
          if (refreshTask != null)
          {
            refreshTask.Enqueue();
          }
        }
      }
    }

    /// <summary>
    /// Return the current state of the view
    /// </summary>
    public virtual AlarmViewState State
    {
      get { return _state; }
      private set { _state = value; }
    }

    /// <summary>
    /// Return the type of view
    /// </summary>
    public virtual AlarmViewType ViewType
    {
      get
      {
        return AlarmViewType.Unknown;
      }
    }
    // implement this method to allow the derived class to bind the rows.  Several methods 
    // call this so it is essential that the rows are assigned and the state updated correctly.
    // Use the derived classes to call base if additional work is needed before assignment.  
    // This helps avoid deadlocks.
    /// <summary>
    /// Implement this method to allow the derived class to bind the rows.  Several methods
    /// call this so it is essential that the rows are assigned and the state updated correctly.
    /// Use derived classes to call this if additional work needed before assignment
    /// </summary>
    /// <param name="sourceRows">the alarm rows</param>
    /// <param name="updateType">Whether this contains partial data or all available data</param>
    /// <param name="isRefresh">When set to true the data is assumed to be part of a refresh</param>
    public virtual void Bind(IList sourceRows, DataReadyType updateType, bool isRefresh)
    {
      LoggingHelper.WriteLog(LoggingConstraint.Create(30,
                                                      System.Diagnostics.TraceEventType.Information,
                                                      "AlarmModel"),
                             LoggingHelper.FormattedMethodName("AlarmView.Bind"));
      // The list is kept by reference, not copied, which is why callers are told not to keep the
      // Rows list.
      _rows = sourceRows;
      State = AlarmViewState.Available;
      // ViewReady subscribers run as tasks on their registered queues, after Rows and State have
      // already been set.
      _viewReady.EnqueueCallbackTasks(new ViewReadyEventArgs(this, updateType));
    }
  }
}
