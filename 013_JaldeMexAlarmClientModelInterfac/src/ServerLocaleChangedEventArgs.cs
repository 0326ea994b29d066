/*
 * Reports a locale change for a user session: the session, the user name and a locale ID, all
 * fixed at construction. The locale ID is an int, like the value GetUserLocale returns.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class ServerLocaleChangedEventArgs
    {
        public IUserConnectionSession Sender { get; private set; }
        public string Username { get; private set; }
        public int LocaleId { get; private set; }

        public ServerLocaleChangedEventArgs(IUserConnectionSession sender, string username, int localeId)
        {
            Sender = sender;
            Username = username;
            LocaleId = localeId;
        }
    }
}
