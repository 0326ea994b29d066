using System;
using System.Collections;
using System.Collections.Generic;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;


namespace JaldeMex.Alarm.Client.Model
{
  /// <summary>
  /// This class provides a view of a snapshot of alarm items.  It is possible
  /// to refresh the view once the snapshot has been taken.
  /// </summary>
  internal class AlarmSnapshotView : AlarmView
  {
    /// <summary>
    /// create the AlarmView instance.
    /// </summary>
    /// <param name="alarmFilter">The alarm filter to use for this view</param>
    /// <param name="manager">The Alarm Data managere used to populate view</param>
    /// <param name="queue">The task queue for use with view</param>
    public AlarmSnapshotView(IAlarmFilter alarmFilter
                           , IAlarmViewManager manager
                           , ITaskQueue queue)
      : base(alarmFilter, manager, queue)
    {
    }

    /// <summary>
    /// Return the state of this View.  If frozen we consider the view fully loaded.
    /// </summary>
    public override AlarmViewState State
    {
      get
      {
        // A frozen snapshot reports Available even while a refresh started through the base view
        // has set the stored state to Reading.
        return (Frozen) ? AlarmViewState.Available : base.State;
      }
    }

    /// <summary>
    /// Based upon current state return the number of records known to the view.   Ready is always set
    /// to frozen
    /// </summary>
    /// <param name="ready">When true the number returned can be considered the latest update to the view; when false
    /// the view is updating.</param>
    /// <returns>number of records in view</returns>
    public override int GetAvailableRecords(out bool ready)
    {
      // Unlike the base view, the count comes from the bound rows and not from the manager. It is
      // 0 before the first bind.
      ready = Frozen;
      if (Rows != null)
      {
        return Rows.Count;
      }
      return 0;
    }

    /// <summary>
    /// Use refresh to retrieve current data
    /// </summary>
    /// <param name="task">task associated with this call.</param>
    /// <returns>enumeration of required tasks</returns>
    protected override IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task)
    {
      // A frozen snapshot skips the manager refresh completely and leaves task.Prop1 unset.
      if (task != null && !Frozen)
      {
        // The base enumerator is wrapped in its own task on the same queue so its result can be
        // read after it finishes and copied back.
        ITask<RefreshCompletedArgs> basetask = new IterativeTask<RefreshCompletedArgs>(
                                    task.TaskQueue,
                                    t => base.RefreshTasks(t));
 
        if (basetask != null)
        {
          yield return basetask;
          task.Prop1 = basetask.Prop1;
        }
      }
    }

    /// <summary>
    /// Once the view is frozen no additional binding is allowed
    /// </summary>
    /// <param name="sourceRows">The set of rows as returned by the provider</param>
    /// <param name="updateType">Whether this contains partial data or all available data</param>
    /// <param name="isRefresh">True when this is due to a refresh</param>
    public override void Bind(IList sourceRows, DataReadyType updateType, bool isRefresh)
    {
      if (!Frozen)
      {
        // Partial data is dropped unless it comes from a refresh. The first accepted bind freezes
        // the view, so later updates are ignored until it is unfrozen.
        if (updateType == DataReadyType.AllData || isRefresh)
        {
          base.Bind(sourceRows, updateType, isRefresh);
          Frozen = true;
        }
      }
    }

    /// <summary>
    /// True when the view is not expected to change as a result of filters or refreshes.  
    /// </summary>
    protected bool Frozen
    {
      get { return _frozen; }
      set { _frozen = value; }
    }
    private bool _frozen;
  }

  /// <summary>
  /// The basic unit of alarm is a snapshot of alarm data.  When filters change the 
  /// snapshot must be updated to reflect the new criteria.
  /// </summary>
  internal class AlarmBrowseView : AlarmSnapshotView, IBrowseResults
  {
    /// <summary>
    /// create the AlarmView instance.
    /// </summary>
    /// <param name="alarmFilter">The alarm filter to use for this view</param>
    /// <param name="manager">The Alarm Data managere used to populate view</param>
    /// <param name="queue">The task queue for use with view</param>
    public AlarmBrowseView(IAlarmFilter alarmFilter
                         , IAlarmViewManager manager
                         , ITaskQueue queue)
      : base(alarmFilter, manager, queue)
    {
      // Null when the manager does not implement IBrowseResults. Then every browse member returns
      // -1 or null.
      _BrowseManager = manager as IBrowseResults;
    }

    /// <summary>
    /// Returns  AlarmView Type as Current
    /// </summary>
    public override AlarmViewType ViewType
    {
      get
      {
        return AlarmViewType.BrowseView;
      }
    }

    /// <summary>
    /// Keeps track of number of Records in Cache
    /// </summary>
    public long TotalNumberOfRecords
    {
      get
      {
        if (_BrowseManager == null)
        {
          return -1;
        }
        return _BrowseManager.TotalNumberOfRecords;
      }
    }

    /// <summary>
    /// Keeps track of number of Records in Cache
    /// </summary>
    public int RecordsInCache
    {
      get
      {
        bool r = false;
        // This goes through the snapshot override, so it is the number of rows currently bound,
        // not the total held by the manager.
        return GetAvailableRecords(out r);
      }
    }

    /// <summary>
    ///   Property will returns total number of pages.
    /// </summary>
    public int TotalPages
    {
      get
      {
        if (_BrowseManager == null)
        {
          return -1;
        }
        return _BrowseManager.TotalPages;
      }
    }
    /// <summary>
    /// Property will returns page number of the current page.
    /// </summary>
    public int PageIndex
    {
      get
      {
        if (_BrowseManager == null)
        {
          return -1;
        }
        return _BrowseManager.PageIndex;
      }
    }

    /// <summary>
    /// Request the first page be read.   If successful the view will
    /// raise viewReady event.
    /// </summary>
    public ITask LoadFirstPage()
    {
      if (_BrowseManager == null)
      {
        return null;
      }
      return UpdateView(_BrowseManager.LoadFirstPage());
    }

    /// <summary>
    /// Request the Next page be read.   If successful the view will
    /// raise viewReady event
    /// </summary>
    public ITask LoadNextPage()
    {
      if (_BrowseManager == null)
      {
        return null;
      }
      return UpdateView(_BrowseManager.LoadNextPage());
    }

    /// <summary>
    /// Request the Previous page be read.   If successful the view will
    /// raise viewReady event
    /// </summary>
    public ITask LoadPreviousPage()
    {
      if (_BrowseManager == null)
      {
        return null;
      }
      return UpdateView(_BrowseManager.LoadPreviousPage());
    }

    /// <summary>
    /// Request the Last page be read.   If successful the view will
    /// raise viewReady event
    /// </summary>
    public ITask LoadLastPage()
    {
      if (_BrowseManager == null)
      {
        return null;
      }
      return UpdateView(_BrowseManager.LoadLastPage());
    }

    /// <summary>
    /// Changes Current Page
    /// </summary>
    /// <param name="num">Page number</param>
    public ITask ChangePage(int num)
    {
      if (_BrowseManager == null)
      {
        return null;
      }
      return UpdateView(_BrowseManager.ChangePage(num));
    }

    /// <summary>
    /// Delete Rows
    /// </summary>
    /// <param name="startIndex">Index</param>
    /// <param name="count">Number of Records</param>
    public ITask DeleteRows(int startIndex, int count)
    {
      if (_BrowseManager == null)
      {
        return null;
      }
      return UpdateView(_BrowseManager.DeleteRows(startIndex, count));
    }
   
    /// <summary>
    /// The manager task is created at once, but it only runs after the wrapper task unfreezes the
    /// view on the queue. This lets the page data coming back get through Bind.
    /// </summary>
    private ITask UpdateView(ITask task)
    {
        return new IterativeTask( _taskQueue, t => UnfreezeAndCallTask(task));
    }

    private IEnumerator<ITask> UnfreezeAndCallTask(ITask task )
    {
      // A null manager task leaves the view frozen and the returned wrapper completes without
      // doing anything.
      if ( task != null)
      {
        Frozen = false;
        yield return task;
      }
    }

    /// <summary>
    /// BrowseManager will be accessible to Browse Manager
    /// </summary>
    private IBrowseResults _BrowseManager;
  }
}
