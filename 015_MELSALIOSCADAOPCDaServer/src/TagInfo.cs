/*
 * Wraps a platform TagReference parsed from a full item ID and exposes its cluster name (null when
 * the reference has none), tag name and full string form. TryCreateFromItemID returns null for
 * null input or when parsing yields no reference.
 */
using Torleren.Platform.PSI;

namespace MELSALIO.SCADA.OPC.DaServer
{
    class TagInfo
    {
        private TagReference _tagReference;

        public TagInfo(TagReference tagReference)
        {
            _tagReference = tagReference;
        }

        public string ClusterName
        {
            get
            {
                return _tagReference.HasClusterName == false ? null : _tagReference.ClusterName;
            }
        }

        public string TagName
        {
            get { return _tagReference.TagName; }
        }

        public string FullName
        {
            get { return _tagReference.ToString(); }
        }

        public static TagInfo TryCreateFromItemID(string itemID)
        {
            if (itemID == null) return null;

            var tagReference = TagReference.TryCreateFromFullName(itemID);
            return tagReference != null ? new TagInfo(tagReference) : null;
        }
    }
}
