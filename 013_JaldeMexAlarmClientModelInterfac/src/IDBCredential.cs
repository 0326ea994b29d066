/*
 * A user name, password and credential type bound to a cluster and a server, comparable with other
 * credentials for equality.
 */
using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDBCredential : IDBCredentialsByServer, IEquatable<IDBCredential>
    {
        string UserName { get; }
        string Password { get; }

        DBCredentialType CredentialType { get; }

        string Cluster { get; }
        string Server { get; }
    }
}
