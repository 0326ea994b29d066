namespace Torleren.Platform.PSI
{
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Names a tag: its cluster (may be empty: the I/O server's default cluster) and its name. The
    /// full name syntax is <c>[cluster.]tag[.element][[index]]</c>: names are word characters and
    /// backslashes, not starting with a backslash; with two parts the first is the cluster, with
    /// three the last is an element of the tag (e.g. <c>Plant.Pump1.Field</c>); a trailing
    /// <c>[n]</c> names one array element. Names compare without regard to case.
    /// </summary>
    public class TagReference : IEquatable<TagReference>
    {
        private const string NamePattern = @"\w[\w\\]*";

        private static readonly Regex _fullNameSyntax = new Regex(
            string.Format(@"^(?<first>{0})(\.(?<second>{0}))?(\.(?<third>{0}))?(\[(?<index>\d+)\])?$", NamePattern),
            RegexOptions.Compiled);

        public TagReference(string clusterName, string tagName) : this(clusterName, tagName, -1)
        {
        }

        public TagReference(string clusterName, string tagName, int index)
        {
            if (string.IsNullOrEmpty(tagName))
                throw new ArgumentException("A tag reference needs a tag name.", "tagName");
            ClusterName = clusterName ?? string.Empty;
            TagName = tagName;
            Index = index;
        }

        public string ClusterName { get; private set; }

        public string TagName { get; private set; }

        public bool HasClusterName
        {
            get { return ClusterName.Length != 0; }
        }

        /// <summary>The array element named, or -1 for the whole tag.</summary>
        public int Index { get; private set; }

        public static bool IsFullTagNameSyntaxValid(string fullName)
        {
            return fullName != null && _fullNameSyntax.IsMatch(fullName);
        }

        /// <summary>
        /// Parses a full name; null when the syntax is not valid. A name with an element gives a
        /// <see cref="TagElementReference"/>.
        /// </summary>
        public static TagReference TryCreateFromFullName(string fullName)
        {
            if (fullName == null)
                return null;
            var match = _fullNameSyntax.Match(fullName);
            if (!match.Success)
                return null;

            int index = -1;
            if (match.Groups["index"].Success && !int.TryParse(match.Groups["index"].Value, out index))
                return null;

            string first = match.Groups["first"].Value;
            if (!match.Groups["second"].Success)
                return new TagReference(string.Empty, first, index);
            if (!match.Groups["third"].Success)
                return new TagReference(first, match.Groups["second"].Value, index);
            return new TagElementReference(first, match.Groups["second"].Value, match.Groups["third"].Value, index);
        }

        /// <summary>The full name, e.g. <c>Plant.Pump1</c>, <c>Pump1</c> or <c>Plant.Pump1[2]</c>.</summary>
        public override string ToString()
        {
            string name = HasClusterName ? ClusterName + "." + TagName : TagName;
            return Index >= 0 ? name + "[" + Index + "]" : name;
        }

        public virtual bool Equals(TagReference other)
        {
            return !ReferenceEquals(other, null)
                && other.GetType() == GetType()
                && string.Equals(ClusterName, other.ClusterName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(TagName, other.TagName, StringComparison.OrdinalIgnoreCase)
                && Index == other.Index;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TagReference);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ClusterName) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(TagName) ^ Index;
        }
    }

    /// <summary>
    /// Names an element of a tag (such as <c>Field</c> or <c>Status</c>); an empty element is the
    /// tag's value itself. Its full name is <c>cluster.tag.element</c>.
    /// </summary>
    public class TagElementReference : TagReference
    {
        public TagElementReference(string clusterName, string tagName, string elementName) : this(clusterName, tagName, elementName, -1)
        {
        }

        public TagElementReference(string clusterName, string tagName, string elementName, int index) : base(clusterName, tagName, index)
        {
            ElementName = elementName ?? string.Empty;
        }

        public TagElementReference(TagReference tag, string elementName) : this(tag.ClusterName, tag.TagName, elementName, tag.Index)
        {
        }

        public string ElementName { get; private set; }

        public override string ToString()
        {
            if (ElementName.Length == 0)
                return base.ToString();
            string name = ClusterName + "." + TagName + "." + ElementName;
            return Index >= 0 ? name + "[" + Index + "]" : name;
        }

        public override bool Equals(TagReference other)
        {
            return base.Equals(other) && string.Equals(ElementName, ((TagElementReference)other).ElementName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ElementName);
        }
    }
}
