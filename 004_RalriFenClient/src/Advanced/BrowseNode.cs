namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// A node in a browsed object tree.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("BrowseNode ( Label = {Label}, ClassName = {ClassName}, NodeType = {NodeType} )")]
    public class BrowseNode
    {
        /// <summary>
        /// The type of this node.
        /// </summary>
        public BrowseNodeType NodeType { get; internal set; }
        
        /// <summary>
        /// The icon type used to represent an object of this type.
        /// </summary>
        public BrowseIconType IconType { get; internal set; }

        /// <summary>
        /// The class of the object.
        /// </summary>
        public string ClassName { get; internal set; }

        /// <summary>
        /// The user friendly name of the object.
        /// </summary>
        public string Description { get; internal set; }

        /// <summary>
        /// The short name of the object. 
        /// </summary>
        public string Label { get; internal set; }
    }
}
