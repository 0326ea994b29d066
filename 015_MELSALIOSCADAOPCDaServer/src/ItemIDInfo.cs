/*
 * Classifies an item ID by trying both the branch parser and the tag-reference parser; either
 * result may be null, and null is returned only when neither accepts the ID.
 */
namespace MELSALIO.SCADA.OPC.DaServer
{
    class ItemIDInfo
    {
        protected ItemIDInfo(BranchInfo branchInfo, TagInfo tagInfo)
        {
            BranchInfo = branchInfo;
            TagInfo = tagInfo;
        }

        public BranchInfo BranchInfo { get; private set; }
        
        public TagInfo TagInfo { get; private set; }
  
        public static ItemIDInfo TryCreateFromItemID(string itemID)
        {
            var branchInfo = BranchInfo.TryCreateFromItemID(itemID);
            var tagInfo = TagInfo.TryCreateFromItemID(itemID);

            return branchInfo != null || tagInfo != null ? new ItemIDInfo(branchInfo, tagInfo) : null;
        }
    }
}
