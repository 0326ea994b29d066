using System;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Defines the archive commands which can be executed for a user session.
    /// </summary>
    class ArchiveCommand : IArchiveCommand
    {
        /// <summary>
        /// The user session for this command component.
        /// </summary>
        private IUserConnectionSession _session;

        /// <summary>
        /// Construct an ArchiveCommand object.
        /// </summary>
        /// <param name="session">A user session to use for the archive command object.</param>
        public ArchiveCommand(IUserConnectionSession session)
        {
            // The session is required because every command is sent through it.
            _session = session ?? throw new ArgumentNullException("Session cannot be null");
        }

        /// <summary>
        /// The type of command which this ArchiveCommand is about to execute.
        /// </summary>
        public ArchiveCommandType TypeofCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// The targetted volume object for the command method.
        /// </summary>
        public string ObjectId
        {
            get;
            private set;
        }

        /// <summary>
        /// The path to the external device, if required.
        /// </summary>
        public string MountPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Initiate the archive process.
        /// </summary>
        /// <param name="objectId">The volume name on which to process the archive.</param>
        /// <returns>An ITask to perform the archive.</returns>
        public ITask<CommandStatus> Archive(string objectId)
        {
            // Type and target are set on this shared object before it is passed to the session, so
            // reusing one instance for overlapping commands changes the values the session reads.
            TypeofCommand = ArchiveCommandType.Archive;
            ObjectId = objectId;
            return this._session.ExecuteCommand(this);
        }
        /// <summary>
        /// Create a task to mount an archive volume.
        /// </summary>
        /// <param name="objectId">The volume to mount to the external device.</param>
        /// <param name="volumePath">The path to the external device.</param>
        /// <returns>An ITask to perform the mount.</returns>
        public ITask<CommandStatus> Mount(string objectId, string volumePath)
        {
            // MountPath is only set here and is kept from a previous mount for later Archive or
            // Dismount calls.
            TypeofCommand = ArchiveCommandType.Mount;
            ObjectId = objectId;
            MountPath = volumePath;
            return this._session.ExecuteCommand(this);
        }
        /// <summary>
        /// Create a task to dismount an archive volume
        /// </summary>
        /// <param name="objectId">Specifies the volume to dismount.</param>
        /// <returns>And ITask object invoke and action on the server for dismount of the volume.</returns>
        public ITask<CommandStatus> Dismount(string objectId)
        {
            TypeofCommand = ArchiveCommandType.Dismount;
            ObjectId = objectId;
            return this._session.ExecuteCommand(this);
        }
    }
}
