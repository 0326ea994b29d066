/*
 * Describes an archive, mount or dismount command on an object; each method returns a task that
 * completes with a CommandStatus.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IArchiveCommand
    {
        ArchiveCommandType TypeofCommand { get; }

        string ObjectId { get; }

        string MountPath { get; }

        ITask<CommandStatus> Archive(string objectId);

        ITask<CommandStatus> Mount(string objectId, string volumePath);

        ITask<CommandStatus> Dismount(string objectId);
    }
}
