/*
 * Holds a set of FilterModifiedEventType values in a list. Set adds types that are not already
 * present, Clear removes them, and IsSet tests membership.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System.Collections.Generic;

  public class FilterModifiedEventFlags : IFilterModifiedEventFlags
  {
    private List<FilterModifiedEventType> _propertiesSet;

    /// <summary>
    /// Initializes a new instance of the FilterModifiedEventFlags class.
    /// </summary>
    public FilterModifiedEventFlags(params FilterModifiedEventType[] types)
    {
      // The list must exist before Set runs. Calling with no arguments gives an empty set.
      _propertiesSet = new List<FilterModifiedEventType>();
      Set(types);
    }

    #region IFilterModifiedEventFlags Members

    public void Set(params FilterModifiedEventType[] types)
    {
      foreach (var type in types)
      {
        // The duplicate check keeps each type at most once, so one Remove in Clear is enough to
        // drop it.
        if (!IsSet(type))
        {
          _propertiesSet.Add(type);
        }
      }
    }

    public void Clear(params FilterModifiedEventType[] types)
    {
      foreach (var type in types)
      {
        if (IsSet(type))
        {
          _propertiesSet.Remove(type);
        }
      }
    }

    public bool IsSet(FilterModifiedEventType type)
    {
      return _propertiesSet.Contains(type);
    }

    #endregion
  }
}
