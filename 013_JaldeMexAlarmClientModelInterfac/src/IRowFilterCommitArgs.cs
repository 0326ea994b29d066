/*
 * Carries a committed row filter: the sending session, the user's filter text and its parsed form.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IRowFilterCommitArgs
    {
        IRowFilterSession Sender { get; }

        string UserFilter { get; }

        string ParsedFilter { get; }
    }
}
