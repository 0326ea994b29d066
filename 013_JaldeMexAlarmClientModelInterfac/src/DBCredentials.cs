namespace JaldeMex.Alarm.Client.Model.Interfaces
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net;

  /// <summary>
  /// An abstract definition of a credentials object that aggregates its authentication model and 
  /// stores any other data required to define this model or a server.
  /// </summary>
  public abstract class BaseDBCredential : IDBCredential, IDBCredentialsByServer, IEquatable<IDBCredential>
  {
    #region Protected fields
    
    protected NetworkCredential _credential;

    #endregion

    #region IDBCredentialsByServer members

    public abstract IDBCredential GetCredential(string cluster, string server);

    #endregion
    #region IDBCredential members

    public virtual string UserName
    {
      get { return _credential != null ? _credential.UserName : null; }
    }

    public virtual string Password
    {
      get { return _credential != null ? _credential.Password : null; }
    }

    public virtual DBCredentialType CredentialType
    {
      get; protected set;
    }

    public virtual string Cluster
    {
      get; protected set;
    }

    public virtual string Server
    {
      get; protected set;
    }

    /// <summary>
    /// The user name is compared ignoring case, while password and cluster are compared exactly.
    /// The server is not compared, and both objects must be of the same runtime type.
    /// </summary>
    public virtual bool Equals(IDBCredential obj)
    {
      return obj != null &&
        GetType() == obj.GetType() &&
        CredentialType == obj.CredentialType &&
        String.Equals(UserName, obj.UserName, StringComparison.InvariantCultureIgnoreCase) &&
        Password == obj.Password &&
        Cluster == obj.Cluster;
    }

    #endregion
  }

  /// <summary>
  /// A credential object with plain text authentication model.
  /// </summary>
  public class PlainTextDBCredential : BaseDBCredential
  {
    public PlainTextDBCredential(string userName, string password)
    {
      _credential = new NetworkCredential(userName, password);
      CredentialType = DBCredentialType.PlainText;
      Cluster = string.Empty;
      Server = string.Empty;
    }

    public override IDBCredential GetCredential(string cluster, string server)
    {
      // A copy is returned for any cluster or server, with the same login, tagged with the
      // requested location.
      return new PlainTextDBCredential(this.UserName, this.Password) { Cluster = cluster, Server = server };
    }
  }

  /// <summary>
  /// A guest credentials class with a fully qualified name that can be used in the code in place of default string.Empty.
  /// </summary>
  public class GuestDBCredential : PlainTextDBCredential
  {
    public GuestDBCredential() : base(string.Empty, string.Empty) { }

    public override IDBCredential GetCredential(string cluster, string server)
    {
      return new GuestDBCredential() { Cluster = cluster, Server = server };
    }
  }

  /// <summary>
  /// An abstract definition of a credential object with dynamic hash authentication model.
  /// </summary>
  public abstract class BaseDynamicHashedDBCredential : BaseDBCredential
  {
    #region IDBCredential members

    public override string Password
    {
      // An empty stored password is reported as null, so an invalid hash, which has an empty
      // password, reads as having no password.
      get { return _credential != null && !string.IsNullOrEmpty(_credential.Password) ? _credential.Password : null;  }
    }

    #endregion
  }

  /// <summary>
  /// A class that represents a dynamic hash credential that is used to update database connections.
  /// <remarks>A dynamic hash can only be valid for a limited time and some functional dependency on a specific connection, e.g. a server.</remarks>
  /// </summary>
  public class DynamicHashedDBCredential : BaseDynamicHashedDBCredential
  {
    public DynamicHashedDBCredential(string userName, string password, string cluster, string server)
    {
      _credential = new NetworkCredential(userName, password);
      CredentialType = DBCredentialType.DynamicHashed;
      Cluster = cluster;
      Server = server;
    }

    public override IDBCredential GetCredential(string cluster, string server)
    {
      // Matches only its own cluster and server, compared exactly; any other pair gives null.
      return Cluster == cluster && Server == server ? this :  null;
    }
  }

  /// <summary>
  /// A class that represents an invalid dynamic hash credential.
  /// <remarks>A dynamic hash can only be valid for a limited time and some functional dependency on a specific connection, e.g. a server.</remarks>
  /// </summary>
  public class InvalidDynamicHashedDBCredential : DynamicHashedDBCredential
  {
    /// <summary>
    /// The password is always empty, which the base Password getter reports as null.
    /// </summary>
    public InvalidDynamicHashedDBCredential(string userName, string cluster, string server)
      : base(userName, string.Empty, cluster, server) { }
  }

  /// <summary>
  /// A class that represents a list of (<cluster - server - credential type - credentials>) subscriptions.
  /// </summary>
  public class DynamicHashedDBCredentialsByServer : BaseDynamicHashedDBCredential
  {
    protected IList<IDBCredential> _credentialsbyServer;

    public DynamicHashedDBCredentialsByServer(string userName, IList<IDBCredential> credentialsbyServer)
    {
      // The account holds only a user name; per-server secrets are kept in the list.
      _credential = new NetworkCredential(userName, string.Empty);
      CredentialType = DBCredentialType.DynamicHashed;
      Cluster = string.Empty;
      Server = string.Empty;
      if (credentialsbyServer != null)
      {
        // The caller's list is kept by reference, not copied, so later changes made by the caller
        // are seen here.
        _credentialsbyServer = credentialsbyServer;
      }
      else
      {
        _credentialsbyServer = new List<IDBCredential>();
      }
    }

    public override IDBCredential GetCredential(string cluster, string server)
    {
      var credentials = _credentialsbyServer.Where(credential => credential.Cluster == cluster && credential.Server == server);
      // Exactly one match is required; no match, or duplicate entries for the same cluster and
      // server, both give null.
      return (credentials != null && credentials.Count() == 1) ? credentials.First() : null;
    }

    public override bool Equals(IDBCredential obj)
    {
      if (base.Equals(obj))
      {
        var objTest = obj as DynamicHashedDBCredentialsByServer;
        if (objTest != null)
        {
          // Requires containment in both directions, so both lists hold equal credentials for the
          // same cluster and server pairs.
          return Contains(objTest._credentialsbyServer) && objTest.Contains(_credentialsbyServer);
        }
      }

      return false;
    }

    #region Private helpers

    private bool Contains(IList<IDBCredential> credentials)
    {
      if (credentials != null)
      {
        foreach (var crd in credentials)
        {
          // A pair that is listed twice finds no single match, so containment fails even when the
          // other side holds the same entries.
          var crd2 = GetCredential(crd.Cluster, crd.Server);
          if (crd2 == null || !crd2.Equals(crd))
          {
            return false;
          }
        }
      }

      // A null list counts as contained.
      return true;
  }

  #endregion
  }
}
