namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System;
  
  /// <summary>
  /// Describes time boundaries and tag name for query
  /// </summary>
  public class QueryBoundaries
  {
    #region Constructors

    public QueryBoundaries()
    {
      // The default window covers 24 hours around the moment of creation: from 23 hours back to 1
      // hour ahead. Both ends read the clock separately, in local time.
      Begin = DateTime.Now.AddHours(-23);
      End = DateTime.Now.AddHours(1);
      DeltaTime = null;
      ViewableAreas = null;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Begin of alarm queries time
    /// </summary>
    public DateTime Begin { get; set; }

    /// <summary>
    /// End of alarm queries time
    /// </summary>
    public DateTime End { get; set; }

    /// <summary>
    /// Gets or sets DeltaTime
    /// </summary>
    public TimeSpan? DeltaTime { get; set; }

    /// <summary>
    /// Gets or sets TagName
    /// </summary>
    public string TagName { get; set; }

    /// <summary>
    /// Gets or sets Cluster
    /// </summary>
    public string Cluster { get; set; }

    /// <summary>
    /// Gets or sets ViewableAreas
    /// </summary>
    public bool[] ViewableAreas { get; set; }

    #endregion
  }
}
