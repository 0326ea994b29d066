using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Represents all the available tags in the system in a hierarchical form
    /// </summary>
    internal sealed class OpcTagHierarchy
    {
        #region Public Properties

        /// <summary>
        /// The root branch node in the hierarchy
        /// </summary>
        public BranchNode RootNode
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tags">Tags returned out of the SCADA system</param>
        public OpcTagHierarchy(OPCTag[] tags)
        {
            // Both lookups hold lower-cased keys, so searches ignore case. The first node
            // registered under a key wins.
            _nodeLookupByFullyQualifiedName = new Dictionary<string, HierarchyNode>();
            _nodeLookupByHierarchyName = new Dictionary<string, HierarchyNode>();

            BuildHierarchyFromTags(tags);
        }

        #endregion

        #region Public Search Methods

        /// <summary>
        /// Finds a node in the hierarchy with the specified fully qualified name.
        /// The Fully Qualified Name is the name of the node with the name
        /// of all of its parents concatenated together
        /// </summary>
        /// <param name="fullyQualifiedName">The fully qualified name
        /// of the node to search for</param>
        /// <returns>A HierarchyNode that has the specified fully qualified
        /// name or null if one was not found</returns>
        public HierarchyNode FindNodeByFullyQualifiedName(string fullyQualifiedName)
        {
            // Lower-casing uses the current culture both here and at registration, so keys built
            // and searched under the same culture will match.
            string key = fullyQualifiedName.ToLower();
            if (!_nodeLookupByFullyQualifiedName.ContainsKey(key))
            {
                return null;
            }

            return (_nodeLookupByFullyQualifiedName[key]);
        }

        /// <summary>
        /// Finds a node in the hierarchy with the specified hierarchy name.
        /// The Hierarchy Name is the name of the node with the name
        /// of all of its parents concatenated together with dots. 
        /// This differs from the Fully Qualified Name in that a 
        /// Fully Qualified name also adds the root separator (#).
        /// </summary>
        /// <param name="hierarchyName">The hierarchy
        /// of the node to search for</param>
        /// <returns>A HierarchyNode that has the specified fully qualified
        /// name or null if one was not found</returns>
        public HierarchyNode FindNodeByHierarchyName(string hierarchyName)
        {
            string key = hierarchyName.ToLower();
            if (!_nodeLookupByHierarchyName.ContainsKey(key))
            {
                return null;
            }

            return (_nodeLookupByHierarchyName[key]);
        }

        #endregion

        #region Internal Helper Methods

        /// <summary>
        /// Builds the hierarchy from the tag/equipment combination
        /// from the SCADA system
        /// </summary>
        /// <param name="tags">List of tags from the SCADA system</param>
        private void BuildHierarchyFromTags(OPCTag[] tags)
        {
            // The root has an empty name and no parent, so its fully qualified name and its
            // hierarchy name are both empty, and it is registered under the empty key.
            RootNode = new BranchNode(string.Empty, null);

            RegisterNodeLookup(RootNode);

            if (tags != null)
            {
                for (int tagIndex = 0; tagIndex < tags.Length; tagIndex++)
                {
                    OPCTag tag = tags[tagIndex];
                    BranchNode parent = RootNode;

                    // Clusters always form the first level below the root. Tags in the same
                    // cluster share one branch because names are compared exactly, with case.
                    parent = parent.GetOrAddChildBranch(tag.ClusterName);
                    RegisterNodeLookup(parent);

                    if (tag.Equipment != null)
                    {
                        // Dotted equipment becomes one nested branch per segment. For example,
                        // "Pump.Motor" adds the branches Pump and then Motor.
                        var hierarchy = tag.Equipment.Split('.');
                        foreach (string equip in hierarchy)
                        {
                            // Empty or whitespace segments are skipped, so "A..B" and "A.B"
                            // produce the same branches.
                            if (!string.IsNullOrWhiteSpace(equip))
                            {
                                parent = parent.GetOrAddChildBranch(equip);
                                RegisterNodeLookup(parent);
                            }
                        }
                    }

                    // A tag without a name still creates its cluster and equipment branches, but
                    // no item node is added.
                    if (!string.IsNullOrWhiteSpace(tag.TagName))
                    {
                        // Tags are never merged, so two tags with the same name under one branch
                        // both become children. Only the first one is reachable through the
                        // lookups.
                        TagNode tagNode = parent.AddTag(tag);
                        RegisterNodeLookup(tagNode);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a node with the two different 
        /// lookup dictionaries (internal)
        /// </summary>
        /// <param name="node">The node to register</param>
        private void RegisterNodeLookup(HierarchyNode node)
        {
            // Keys that already exist are skipped rather than replaced, so registering the same
            // branch again for every tag does no harm.
            string key = node.FullyQualifiedName.ToLower();
            if (!_nodeLookupByFullyQualifiedName.ContainsKey(key))
            {
                _nodeLookupByFullyQualifiedName.Add(key, node);
            }
            key = node.HierarchyName.ToLower();
            if (!_nodeLookupByHierarchyName.ContainsKey(key))
            {
                _nodeLookupByHierarchyName.Add(key, node);
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Lookup dictionary to find a given HierarchyNode 
        /// using the Fully Qualified Name
        /// </summary>
        private Dictionary<string, HierarchyNode> _nodeLookupByFullyQualifiedName;

        /// <summary>
        /// Lookup dictionary to find a given HierarchyNode 
        /// using the Hierarchy Name
        /// </summary>
        private Dictionary<string, HierarchyNode> _nodeLookupByHierarchyName;

        #endregion

        #region Constants
        /// <summary>
        /// The prefix to add to a branch in its fully qualified name
        /// </summary>
        public const string BranchItemIDPrefix = "#";

        /// <summary>
        /// The delimiter used to separate parts of branch/item hierarchy names
        /// </summary>
        public const string Delimiter = ".";

        #endregion
    }

    #region Internal Node Elements

    /// <summary>
    /// A single node in the hierarchy
    /// </summary>
    internal abstract class HierarchyNode
    {
        #region Public Properties

        /// <summary>
        /// The name of this node in the hierarchy
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// The OPC name for this node in the hierarchy
        /// </summary>
        public abstract string FullyQualifiedName { get; }

        /// <summary>
        /// The parent node of this node in the hierarchy
        /// </summary>
        public HierarchyNode Parent { get; protected set; }

        /// <summary>
        /// Determines whether the node is a branch or an item
        /// </summary>
        public NodeType Type { get; protected set; }

        /// <summary>
        /// The hierarchy name of a node is the node's full name with
        /// all of its parents names prepended to it separated by the
        /// delimiter (ie. a.b.c.d)
        /// </summary>
        public string HierarchyName
        {
            get
            {
                // Built from the leaf upwards; parents with blank names, such as the root, add no
                // delimiter. For example, cluster C1, equipment P and tag T give "C1.P.T".
                StringBuilder hierarchyName = new StringBuilder(Name);
                HierarchyNode parent = Parent;
                while (parent != null)
                {
                    if (!string.IsNullOrWhiteSpace(parent.Name))
                    {
                        hierarchyName.Insert(0, OpcTagHierarchy.Delimiter);
                        hierarchyName.Insert(0, parent.Name);
                    }

                    parent = parent.Parent;
                }

                return hierarchyName.ToString();
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a list of all the children of this node
        /// </summary>
        /// <param name="bRecursive">Whether or not to recursively search
        /// for children</param>
        /// <param name="bIncludeItem">Whether or not to include item nodes
        /// in the search</param>
        /// <param name="bIncludeBranch">Whether or not to include branch
        /// nodes in the search</param>
        /// <returns>An array of HierarchyNode</returns>
        public abstract HierarchyNode[] GetChildren(bool bRecursive, bool bIncludeItem, bool bIncludeBranch);

        public abstract bool HasChildren();

        #endregion

        protected HierarchyNode()
        {
        }

        #region NodeType Enumeration

        /// <summary>
        /// Type of a particular node in the hierarchy
        /// </summary>
        public enum NodeType
        {
            /// <summary>
            /// Branch node type
            /// </summary>
            Branch = 0,             // Use numbers here instead of implicit
            /// <summary>
            /// Item node type
            /// </summary>
            Item = 1                // assignment becase the numbers are used
        }

        #endregion
    }

    /// <summary>
    /// Represents a branch node in the OPC hierarchy (ie. a folder)
    /// </summary>
    internal sealed class BranchNode : HierarchyNode
    {
        #region Overriden HierarchyNode Properties

        /// <summary>
        /// The name this node uses in the OPC namespace. For branches
        /// this is the full path to the branch from the root.
        /// </summary>
        public override string FullyQualifiedName
        {
            get
            {
                // the root node has no name
                if (Parent != null)
                {
                    // Branch IDs get the "#" prefix, for example "#C1.P", so they cannot collide
                    // with a tag's subscription name in the fully qualified lookup.
                    return (OpcTagHierarchy.BranchItemIDPrefix + HierarchyName);
                }

                return (string.Empty);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for a Branch Node
        /// </summary>
        /// <param name="branchName">Name of this branch</param>
        /// <param name="parent">The parent node of a branch (always a branch)</param>
        public BranchNode(string branchName, BranchNode parent)
        {
            Name = branchName;
            Parent = parent;
            _children = new List<HierarchyNode>();
            Type = NodeType.Branch;
        }

        #endregion

        #region Overriden HierarchyNode Methods

        /// <summary>
        /// Returns the children nodes of this node
        /// </summary>
        /// <param name="bRecursive">Whether or not to search recursively</param>
        /// <param name="bIncludeItem">Whether or not to include item nodes</param>
        /// <param name="bIncludeBranch">Whether or not to include branch nodes</param>
        /// <returns>An array of HierarchyNodes that are children 
        /// of this node</returns>
        public override HierarchyNode[] GetChildren(bool bRecursive, bool bIncludeItem, bool bIncludeBranch)
        {
            // With both filters off, the result is null rather than an empty array, and callers
            // must handle that.
            if (!bIncludeItem && !bIncludeBranch)
            {
                // loop protection - if you don't include anything in this search
                // no matter how deep you check you won't find anything
                return null;
            }

            // Recursive results are depth-first: each child comes directly before its own
            // descendants, in insertion order.
            if (bRecursive)
            {
                // make sure to allocate space for the children in this node and all subnodes
                List<HierarchyNode> allChildren = new List<HierarchyNode>();
                foreach (HierarchyNode node in _children)
                {
                    // add this node onto the list if the filter says to include it
                    if ((bIncludeItem && node.Type == HierarchyNode.NodeType.Item) ||
                        (bIncludeBranch && node.Type == HierarchyNode.NodeType.Branch))
                    {
                        allChildren.Add(node);
                    }

                    // recursively find every other item beneath it if it has children
                    HierarchyNode[] children = node.GetChildren(true, bIncludeItem, bIncludeBranch);
                    if (children != null && children.Length > 0)
                    {
                        allChildren.AddRange(children);
                    }
                }

                return allChildren.ToArray();
            }


            // non recursive case
            if (bIncludeItem && bIncludeBranch)
            {
                // return all
                return _children.ToArray();
            }
            else if (bIncludeItem)
            {
                // return items only
                return _children.FindAll(
                    delegate (HierarchyNode node) { return node.Type == HierarchyNode.NodeType.Item; }).ToArray();
            }
            else
            {
                // return branches only
                return _children.FindAll(
                    delegate (HierarchyNode node) { return node.Type == HierarchyNode.NodeType.Branch; }).ToArray();
            }
        }

        public override bool HasChildren()
        {
            return _children.Count > 0;
        }
        #endregion

        #region Public Child Management Methods

        /// <summary>
        /// Attempts to find a child branch of the branch with
        /// the specified name. If such a branch does not exist,
        /// this method returns NULL.
        /// </summary>
        /// <param name="childBranchName">The name of the child 
        /// branch</param>
        /// <returns>Null if the child branch does not exist, 
        /// otherwise the child branch with the specified 
        /// name</returns>
        public BranchNode GetChildBranch(string childBranchName)
        {
            return _children.Find(delegate (HierarchyNode node)
            {
                // Matching uses ordinal, case-sensitive equality, while the lookups ignore case.
                // Branches "A" and "a" are therefore separate nodes that share one lookup key.
                return node.Type == HierarchyNode.NodeType.Branch && node.Name == childBranchName;
            }) as BranchNode;
        }

        /// <summary>
        /// Attempts to find a child branch of this node with the
        /// specified name. If the branch does not exist, it
        /// will create it
        /// </summary>
        /// <param name="childBranchName">The name of the child
        /// branch</param>
        /// <returns>A BranchNode that is the child of this branch</returns>
        public BranchNode GetOrAddChildBranch(string childBranchName)
        {
            BranchNode childBranch = GetChildBranch(childBranchName);
            if (childBranch == null)
            {
                childBranch = new BranchNode(childBranchName, this);
                _children.Add(childBranch);
            }

            return childBranch;
        }

        /// <summary>
        /// Adds a tag to this branch in the hierarchy
        /// </summary>
        /// <param name="tag">and OPCTag object containing the tag name,
        /// cluster (branch it is in) and the equipment (branch tag is in)</param>
        /// <returns>A TagNode that represents the tag passed in</returns>
        public TagNode AddTag(OPCTag tag)
        {
            // Duplicate tag names are not checked, so calling this twice with the same tag adds
            // two nodes.
            TagNode tagNode = new TagNode(tag, this);
            _children.Add(tagNode);
            return tagNode;
        }

        #endregion

        #region Private Members

        /// <summary>
        /// List of children of this node
        /// </summary>
        private List<HierarchyNode> _children;

        #endregion
    }

    /// <summary>
    /// Represents an item in the hierarchy (ie. a tag)
    /// </summary>
    internal sealed class TagNode : HierarchyNode
    {
        #region Public Properties

        /// <summary>
        /// The tag this node represents. Its subscription name is
        /// the flat, fully-qualified name of the node
        /// </summary>
        public OPCTag OpcTag { get; set; }

        #endregion

        #region Overriden HierarchyNode Properties

        /// <summary>
        /// The name this node uses in the OPC namespace. For items this
        /// is the full name as it is defined in the hierarchy
        /// </summary>
        public override string FullyQualifiedName
        {
            // The item ID comes from the tag's subscription name and not from HierarchyName, so
            // the two can differ.
            get { return OpcTag.SubscriptionName; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for a Tag node
        /// </summary>
        /// <param name="tag">and OPCTag object containing the tag name,
        /// cluster (branch it is in) and the equipment (branch tag is in)</param>
        /// <param name="parent">The parent node of this Tag (always branch)</param>
        public TagNode(OPCTag tag, BranchNode parent)
            : base()
        {
            Name = tag.TagName;
            Parent = parent;
            Type = NodeType.Item;
            OpcTag = tag;
        }

        #endregion

        #region Overriden HierarchyNode Methods

        /// <summary>
        /// Returns an empty array since this node is an item (no children)
        /// </summary>
        /// <param name="bRecursive">Whether or not to search recursively</param>
        /// <param name="bIncludeItem">Whether or not to include item nodes</param>
        /// <param name="bIncludeBranch">Whether or not to include branch nodes</param>
        /// <returns>An empty array</returns>
        public override HierarchyNode[] GetChildren(bool bRecursive, bool bIncludeItem, bool bIncludeBranch)
        {
            // an item cannot have any children
            return new HierarchyNode[] { };
        }

        public override bool HasChildren()
        {
            return false;
        }
        #endregion
    }

    #endregion
}
