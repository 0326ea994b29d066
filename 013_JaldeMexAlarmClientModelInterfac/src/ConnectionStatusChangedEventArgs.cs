namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System;
  using System.Data;

  /// <summary>
  /// The connection status.
  /// </summary>
  public class ConnectionStatusChangedEventArgs : EventArgs
  {
    /// <summary>
    /// Gets UserName
    /// </summary>
    public string UserName { get; private set; }

    /// <summary>
    /// Gets cluster name
    /// </summary>
    public string ClusterName { get; private set; }

    /// <summary>
    /// Gets ServerName that has changed state
    /// </summary>
    public string ServerName { get; private set; }

    /// <summary>
    /// Gets or sets new state
    /// </summary>
    public ConnectionState State { get; set; }

    /// <summary>
    /// Gets a value indicating whether IsMain
    /// </summary>
    public bool IsMain { get; private set; }

    /// <summary>
    /// Initializes a new instance of the ConnectionStatusChangedEventArgs class.
    /// </summary>
    /// <param name="userName">
    /// Specifies username
    /// </param>
    /// <param name="clusterName">
    /// Specifies the cluster
    /// </param>
    /// <param name="serverName">
    /// Specifies the servername
    /// </param>
    /// <param name="state">
    /// Specifies the new state.
    /// </param>
    /// <param name="isMain">
    /// Specifies whether the server is main or not.
    /// </param>
    public ConnectionStatusChangedEventArgs(string userName, string clusterName, string serverName, ConnectionState state, bool isMain)
    {
      // Every value except State is fixed at construction; State stays settable so a handler can
      // read or change it after the event is raised.
      UserName = userName;
      ClusterName = clusterName;
      ServerName = serverName;
      State = state;
      IsMain = isMain;
    }
  }
}
