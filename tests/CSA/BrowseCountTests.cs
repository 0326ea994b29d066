/*
 * Checks the browse record count that an exported entry point reports for a session id. The test
 * builds the native link's session map in unmanaged memory around a stub PSI server holding three
 * tags.
 */
extern alias CSA;

namespace Tests.CSA
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.Tasks;
    using Torleren.Stubs.PsiServer;
    using Xunit;
    using CSAToPSI = CSA::CSA.CSAToPSI;
    using Module1 = CSA::Module1;
    using TagBrowseSessionMapRoot = CSA::TagBrowseSessionMapRoot;

    /// <summary>
    /// 006's browse record count, as the host reads it for a session of its PSI link's session map
    /// (at offset 60 of the link, as the native half lays it out).
    /// </summary>
    public unsafe class BrowseCountTests
    {
        [Fact]
        public void ABrowseSessionCountsTheTagsItsFilterMatches()
        {
            var io = new PsiServer("IO");
            foreach (string name in new[] { "Pump1", "Pump2", "Valve1" })
                io.AddTag(new[] { "Plant", name, "INT", "1", "", "", "", "0" });
            var proxy = new TagBrowseProxy(new TaskManager().CreateQueue("browse"), 7, io);
            IntPtr link = Marshal.AllocHGlobal(64);
            // The map lies inside the 64-byte block and toPsi points at the whole block, which is
            // how the entry point finds session 7's proxy.
            var map = (TagBrowseSessionMapRoot*)((byte*)link + 60);
            Module1.TagBrowseSessionMapRootInit(map);
            Module1.TagBrowseSessionMapRootSet(map, new Dictionary<int, TagBrowseProxy> { { 7, proxy } });
            Module1.toPsi = (CSAToPSI*)link;
            try
            {
                int count;
                // Before Open the call returns 256 and sets the count to -1. After opening with
                // tag=Pump*, it returns 0 and counts Pump1 and Pump2 but not Valve1.
                Assert.Equal(256, Module1.CSAVarTagBrowseNumRecords(7, &count));   // not open yet
                Assert.Equal(-1, count);
                proxy.Open(new TagBrowseOpenInputData("tag=Pump*", "tag", "", "", true)).EnqueueAndWait();
                Assert.Equal(0, Module1.CSAVarTagBrowseNumRecords(7, &count));
                Assert.Equal(2, count);
            }
            finally
            {
                // The global is cleared before the map and the block are freed, so it never points
                // at released memory.
                Module1.toPsi = null;
                Module1.TagBrowseSessionMapRootFree(map);
                Marshal.FreeHGlobal(link);
            }
        }
    }
}
