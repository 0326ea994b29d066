/*
 * Lists the kinds of archive command: archive, mount and dismount.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public enum ArchiveCommandType
    {
        Archive,
        Mount,
        Dismount
    }
}
