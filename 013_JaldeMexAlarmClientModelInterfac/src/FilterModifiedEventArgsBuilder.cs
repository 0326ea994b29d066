/*
 * Fluent wrapper around a single FilterModifiedEventArgs created for the given filter. Each method
 * assigns one property, which also flags it, and returns the builder for chaining. Args exposes
 * the instance being built. The CheckDefault variants skip assignment on a sentinel: null for
 * strings and keys, FilterType.Unknown for the type, and -1 for the row count. A sentinel value
 * therefore leaves its property unflagged.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System.Collections.Generic;
  using System.Data;

  public class FilterModifiedEventArgsBuilder
  {
    /// <summary>
    /// Args returns this same reference, not a copy, so builder calls made after reading Args still
    /// change the returned object.
    /// </summary>
    private FilterModifiedEventArgs _args;

    /// <summary>
    /// Initializes a new instance of the FilterModifiedEventArgsBuilder class.
    /// </summary>
    public FilterModifiedEventArgsBuilder(IAlarmFilter filter)
    {
      _args = new FilterModifiedEventArgs(filter);
    }

    public FilterModifiedEventArgsBuilder Type(FilterType type)
    {
      _args.Type = type;
      return this;
    }

    public FilterModifiedEventArgsBuilder TypeCheckDefault(FilterType type)
    {
      if (type != FilterType.Unknown)
      {
        Type(type);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder ClusterNames(string clusters)
    {
      _args.ClusterNames = clusters;
      return this;
    }

    public FilterModifiedEventArgsBuilder ClusterNamesCheckDefault(string clusters)
    {
      // Only null is skipped: an empty string is assigned and flagged.
      if (clusters != null)
      {
        ClusterNames(clusters);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder FieldNames(string fields)
    {
      _args.FieldNames = fields;
      return this;
    }

    public FilterModifiedEventArgsBuilder FieldNamesCheckDefault(string fields)
    {
      if (fields != null)
      {
        FieldNames(fields);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder RowFilters(string filters)
    {
      _args.RowFilters = filters;
      return this;
    }

    public FilterModifiedEventArgsBuilder RowFiltersCheckDefault(string filters)
    {
      if (filters != null)
      {
        RowFilters(filters);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder OrderbyKeys(string orderby)
    {
      _args.OrderbyKeys = orderby;
      return this;
    }

    public FilterModifiedEventArgsBuilder OrderbyKeysCheckDefault(string orderby)
    {
      if (orderby != null)
      {
        OrderbyKeys(orderby);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder MaxRows(int rows)
    {
      _args.MaxRows = rows;
      return this;
    }

    public FilterModifiedEventArgsBuilder MaxRowsCheckDefault(int rows)
    {
      // MaxRowsCheckDefault(-1) leaves MaxRows unflagged, whereas MaxRows(-1) flags -1. A value of
      // 0 is assigned and flagged.
      if (rows != -1)
      {
        MaxRows(rows);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder Keys(IEnumerable<DataRow> keys)
    {
      // The args setter copies the sequence, so later changes to keys are not seen.
      _args.Keys = keys;
      return this;
    }

    public FilterModifiedEventArgsBuilder KeysCheckDefault(IEnumerable<DataRow> keys)
    {
      if (keys != null)
      {
        Keys(keys);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder AreaFilter(string filter)
    {
      _args.AreaFilter = filter;
      return this;
    }

    public FilterModifiedEventArgsBuilder AreaFilterCheckDefault(string filter)
    {
      if (filter != null)
      {
        AreaFilter(filter);
      }

      return this;
    }

    public FilterModifiedEventArgsBuilder CategoryFilter(string filter)
    {
      _args.CategoryFilter = filter;
      return this;
    }

    public FilterModifiedEventArgsBuilder CategoryFilterCheckDefault(string filter)
    {
      if (filter != null)
      {
        CategoryFilter(filter);
      }

      return this;
    }

    public FilterModifiedEventArgs Args
    {
      get
      {
        return _args;
      }
    }
  }
}
