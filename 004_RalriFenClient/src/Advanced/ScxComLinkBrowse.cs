/*
 * Runs a browse session over a dedicated link of type ScxBrowse. Connect must come first: it opens
 * the link, sends the server's browse state and reads back three capability flags. Every later
 * call follows the same steps on the shared Client: Reset, write the arguments, SendRequest with
 * one browse method code, then read the reply from Client.Reader before the next call begins.
 * Arrays travel as an Int32 count followed by that many items, in both directions.
 */
using NLog;
using RalriFen.Logging;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// A browse session on a link of its own. The session starts from the state that the server's
    /// reply to GetObjectBrowse or GetTagBrowse gave; each call is one browse method request.
    /// </summary>
    internal class ScxComLinkBrowse : ScxComLink, IBrowse
    {
        /// <summary>
        /// Returned by the Log override, so the base link class logs this session under
        /// "Link.Browse".
        /// </summary>
        private static readonly Logger log = LogManager.GetLogger("Link.Browse");

        public ScxComLinkBrowse(ServerNode node, string clientName)
            : base(node, clientName)
        {
        }

        public bool IsFlat { get; private set; }

        public bool AllowBranches { get; private set; }

        public bool AllowRoot { get; private set; }

        protected override Logger Log
        {
            get { return log; }
        }

        /// <summary>Opens the link and starts the session with the server's browse state.</summary>
        public void Connect(object[] state)
        {
            Connect(LinkType.ScxBrowse);

            Client.Reset();
            // The count comes before the values so the server knows how many variants follow; an
            // empty state sends 0 and nothing else.
            Client.Writer.Write(state.Length);
            foreach (object value in state)
                Client.Writer.WriteVariant(value);
            Client.SendRequest(BrowseMethodCode.Init);

            // The three flags must be read in this order, the order in which the reply carries
            // them.
            IsFlat = Client.Reader.ReadBoolean();
            AllowBranches = Client.Reader.ReadBoolean();
            AllowRoot = Client.Reader.ReadBoolean();
            LogHelper.LogInfo(this, "Connect( [OUT] IsFlat = {0}, AllowBranches = {1}, AllowRoot = {2} )", IsFlat, AllowBranches, AllowRoot);
        }

        public BrowseNode[] List()
        {
            Client.Reset();
            Client.SendRequest(BrowseMethodCode.List);

            // A count of 0 yields an empty array and nothing more is read.
            var nodes = new BrowseNode[Client.Reader.ReadInt32()];
            for (int n = 0; n < nodes.Length; n++)
                nodes[n] = Client.Reader.ReadBrowseNode();
            return nodes;
        }

        public void MoveTo(params string[] position)
        {
            Client.Reset();
            // Calling MoveTo with no arguments sends a count of 0 and no names.
            Client.Writer.Write(position.Length);
            foreach (string name in position)
                Client.Writer.Write(name);
            Client.SendRequest(BrowseMethodCode.MoveTo);
        }

        public string GetFullName(string name)
        {
            Client.Reset();
            Client.Writer.Write(name);
            Client.SendRequest(BrowseMethodCode.GetFullName);
            return Client.Reader.ReadString();
        }

        public string[] GetPath(string fullName)
        {
            Client.Reset();
            Client.Writer.Write(fullName);
            Client.SendRequest(BrowseMethodCode.GetPath);

            var path = new string[Client.Reader.ReadInt32()];
            for (int p = 0; p < path.Length; p++)
                path[p] = Client.Reader.ReadString();
            return path;
        }

        /// <summary>
        /// The empty override drops any event the base class hands to this link.
        /// </summary>
        protected override void OnEventReceived(int eventCode, ScxComReader reader)
        {
        }
    }
}
