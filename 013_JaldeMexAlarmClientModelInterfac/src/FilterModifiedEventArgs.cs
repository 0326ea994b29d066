/*
 * Carries a partial update to an alarm filter. Each settable property stores its value and also
 * records in a flag set that it was assigned, so a receiver can tell "set to null or 0" from "not
 * changed". SyncCreateArgs builds new args for a referenced filter from chosen values of a local
 * copy. CreateSelection narrows existing args to chosen properties, and CreateBuilder hands out a
 * fluent builder that fills args the same way. Unsubscribe is the exception: it exists only as a
 * flag and can be cleared again.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System.Collections.Generic;
  using System.Data;

  public class FilterModifiedEventArgs
  {
    private FilterType _type;

    private string _clusterNames;

    private string _fieldNames;

    private string _rowFilters;

    private string _orderbyKeys;

    private int _maxRows;

    private IEnumerable<DataRow> _keys;

    /// <summary>
    /// Records which properties were assigned. A new instance starts with no flags. Setters only
    /// add flags, except Unsubscribe, which can clear its own.
    /// </summary>
    private IFilterModifiedEventFlags _flags;

    private string _areaFilter;

    private string _categoryFilter;

    /// <summary>
    /// Initializes a new instance of the FilterModifiedEventArgs class.
    /// </summary>
    public FilterModifiedEventArgs(IAlarmFilter sender)
    {
      // The flags must exist before any setter runs, since each setter writes to them.
      _flags = new FilterModifiedEventFlags();
      Sender = sender;
    }

    public IAlarmFilter Sender { get; private set; }

    public FilterType Type
    {
      get
      {
        return _type;
      }

      set
      {
        _type = value;
        // The flag is set even when the new value equals the old one, so any assignment counts as
        // a change.
        _flags.Set(FilterModifiedEventType.Type);
      }
    }

    public string ClusterNames
    {
      get
      {
        return _clusterNames;
      }

      set
      {
        _clusterNames = value;
        _flags.Set(FilterModifiedEventType.ClusterNames);
      }
    }

    public string FieldNames
    {
      get
      {
        return _fieldNames;
      }

      set
      {
        _fieldNames = value;
        _flags.Set(FilterModifiedEventType.FieldNames);
      }
    }

    public string RowFilters
    {
      get
      {
        return _rowFilters;
      }

      set
      {
        _rowFilters = value;
        _flags.Set(FilterModifiedEventType.RowFilters);
      }
    }

    public string OrderbyKeys
    {
      get
      {
        return _orderbyKeys;
      }

      set
      {
        _orderbyKeys = value;
        _flags.Set(FilterModifiedEventType.OrderbyKeys);
      }
    }

    public int MaxRows
    {
      get
      {
        return _maxRows;
      }

      set
      {
        _maxRows = value;
        _flags.Set(FilterModifiedEventType.MaxRows);
      }
    }

    public IEnumerable<DataRow> Keys
    {
      get
      {
        return _keys;
      }

      set
      {
        // The setter copies the sequence into a new list, so later changes to the caller's
        // collection do not reach the args. A null value throws from the List constructor.
        _keys = new List<DataRow>(value);
        _flags.Set(FilterModifiedEventType.Keys);
      }
    }

    public bool Unsubscribe
    {
      get
      {
        // There is no backing field: the flag itself is the value.
        return _flags.IsSet(FilterModifiedEventType.Unsubscribe);
      }

      set
      {
        if (value)
        {
          _flags.Set(FilterModifiedEventType.Unsubscribe);
        }
        else
        {
          _flags.Clear(FilterModifiedEventType.Unsubscribe);
        }
      }
    }

    public string AreaFilter
    {
      get
      {
        return _areaFilter;
      }

      set
      {
        _areaFilter = value;
        _flags.Set(FilterModifiedEventType.AreaFilter);
      }
    }

    public string CategoryFilter
    {
      get
      {
        return _categoryFilter;
      }

      set
      {
        _categoryFilter = value;
        _flags.Set(FilterModifiedEventType.CategoryFilter);
      }
    }

    /// <summary>
    /// Copies a property only when it is both requested in selection and already set here. For
    /// example, selection {Type, MaxRows} applied to args where only MaxRows was set yields args
    /// flagged for MaxRows alone. Unsubscribe is never carried over.
    /// </summary>
    public FilterModifiedEventArgs CreateSelection(IFilterModifiedEventFlags selection)
    {
      var selected = new FilterModifiedEventArgs(Sender);

      if (selection.IsSet(FilterModifiedEventType.Type) && IsSet(FilterModifiedEventType.Type))
      {
        selected.Type = Type;
      }

      if (selection.IsSet(FilterModifiedEventType.ClusterNames) && IsSet(FilterModifiedEventType.ClusterNames))
      {
        selected.ClusterNames = ClusterNames;
      }

      if (selection.IsSet(FilterModifiedEventType.FieldNames) && IsSet(FilterModifiedEventType.FieldNames))
      {
        selected.FieldNames = FieldNames;
      }

      if (selection.IsSet(FilterModifiedEventType.RowFilters) && IsSet(FilterModifiedEventType.RowFilters))
      {
        selected.RowFilters = RowFilters;
      }

      if (selection.IsSet(FilterModifiedEventType.OrderbyKeys) && IsSet(FilterModifiedEventType.OrderbyKeys))
      {
        selected.OrderbyKeys = OrderbyKeys;
      }

      if (selection.IsSet(FilterModifiedEventType.MaxRows) && IsSet(FilterModifiedEventType.MaxRows))
      {
        selected.MaxRows = MaxRows;
      }

      if (selection.IsSet(FilterModifiedEventType.Keys) && IsSet(FilterModifiedEventType.Keys))
      {
        // Going through the setter copies the keys again, so the two args instances do not share a
        // list.
        selected.Keys = Keys;
      }

      if (selection.IsSet(FilterModifiedEventType.AreaFilter) && IsSet(FilterModifiedEventType.AreaFilter))
      {
        selected.AreaFilter = AreaFilter;
      }

      if (selection.IsSet(FilterModifiedEventType.CategoryFilter) && IsSet(FilterModifiedEventType.CategoryFilter))
      {
        selected.CategoryFilter = CategoryFilter;
      }

      return selected;
    }

    public bool IsSet(FilterModifiedEventType type)
    {
      // Tolerates missing flags by reporting false.
      return _flags != null && _flags.IsSet(type);
    }

    /// <summary>
    /// Unlike CreateSelection, this copies every selected property whether or not it differs.
    /// Values are read from localFilterCopy, with lists as their AsString forms, while Sender is
    /// referencedFilter. The result is null if any argument is null.
    /// </summary>
    public static FilterModifiedEventArgs SyncCreateArgs(IAlarmFilter referencedFilter, IAlarmFilter localFilterCopy, IFilterModifiedEventFlags selection)
    {
      if (referencedFilter == null || localFilterCopy == null || selection == null)
      {
        return null;
      }

      var args = new FilterModifiedEventArgs(referencedFilter);
      if (selection.IsSet(FilterModifiedEventType.Type))
      {
        args.Type = localFilterCopy.Type;
      }

      if (selection.IsSet(FilterModifiedEventType.ClusterNames))
      {
        args.ClusterNames = localFilterCopy.ClusterNamesAsString;
      }

      if (selection.IsSet(FilterModifiedEventType.FieldNames))
      {
        args.FieldNames = localFilterCopy.FieldNamesAsString;
      }

      if (selection.IsSet(FilterModifiedEventType.RowFilters))
      {
        args.RowFilters = localFilterCopy.RowFiltersAsString;
      }

      if (selection.IsSet(FilterModifiedEventType.OrderbyKeys))
      {
        args.OrderbyKeys = localFilterCopy.OrderbyKeysAsString;
      }

      if (selection.IsSet(FilterModifiedEventType.MaxRows))
      {
        args.MaxRows = localFilterCopy.MaxRows;
      }

      if (selection.IsSet(FilterModifiedEventType.Keys))
      {
        // A null Keys on the copy would make this List constructor throw.
        args.Keys = new List<DataRow>(localFilterCopy.Keys);
      }

      if (selection.IsSet(FilterModifiedEventType.AreaFilter))
      {
        args.AreaFilter = localFilterCopy.AreaFilterAsString;
      }

      if (selection.IsSet(FilterModifiedEventType.CategoryFilter))
      {
        args.CategoryFilter = localFilterCopy.CategoryFilterAsString;
      }

      return args;
    }

    public static FilterModifiedEventArgsBuilder CreateBuilder(IAlarmFilter filter)
    {
      return new FilterModifiedEventArgsBuilder(filter);
    }
  }
}
