/*
 * A synchronous, disposable client connection. It connects to a server node, logs a user on and
 * off, runs alarm commands and archive operations, and gets or sets the user locale. Most calls
 * return a bool.
 */
using System;
using RalriFen.Client;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    // Must be implemented by each client-server adapter
    public interface IRalriFenClientApiConnection : IDisposable
    {
        bool Connect(ServerNode serverNode);

        void Disconnect();

        bool LogOn(string userName, string password);

        bool LogOff();

        bool AddComment(string recordId, string comment);

        bool DeleteSummaryRecord(long summaryId);

        /// <summary>
        /// Acknowledge takes an int object ID, while the other calls identify their targets by a
        /// string or a long.
        /// </summary>
        bool Acknowledge(int objectId);

        bool AddEvent(DateTimeOffset time, string message, string tag);

        int GetUserLocale();

        bool SetUserLocale(int localeId);

        bool Archive(string objectId);

        bool Mount(string objectId, string volumePath);

        bool Dismount(string objectId);
    }
}
