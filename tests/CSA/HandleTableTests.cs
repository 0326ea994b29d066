/*
 * Tests value handles and licensed-point counting through exported entry points, over structures
 * placed in unmanaged memory. Each class builds its structure in its constructor and points the
 * module's global at it where one is used. In Dispose it clears that global before freeing, and
 * since xUnit makes a new instance per test, every test gets fresh tables. HandleTableTests covers
 * creating, setting, getting, copying and freeing values by handle, with the error codes for
 * freed, unknown or missing storage. LicensedPointTests covers summing each tag's largest point
 * count and reading the tags back one at a time.
 */
extern alias CSA;

namespace Tests.CSA
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Torleren.Platform.PSI;
    using Xunit;
    using CSAValueType = CSA::CSAValueType;
    using LICENSED_POINT = CSA::LICENSED_POINT;
    using LicensedTags = CSA::CSA.LicensedTags;
    using Module1 = CSA::Module1;
    using PointCountEnumeratorRoot = CSA::PointCountEnumeratorRoot;
    using PointCountMapRoot = CSA::PointCountMapRoot;
    using TagValueCache = CSA::CSA.CSATagValueCache;
    using TagValueTableRoot = CSA::TagValueTableRoot;

    /// <summary>
    /// 006's value handles as the host uses them through the CSAValue entry points: the value cache
    /// is laid out as the native half makes it (its value table root at offset 4).
    /// </summary>
    public unsafe class HandleTableTests : IDisposable
    {
        /// <summary>
        /// Eight bytes hold the value cache, and only the table root at offset 4 is set up here.
        /// </summary>
        private readonly IntPtr _cache = Marshal.AllocHGlobal(8);

        public HandleTableTests()
        {
            // The root is initialised and given an empty table before the cache goes live through
            // the global.
            Module1.TagValueTableRootInit(Root);
            Module1.TagValueTableRootSet(Root, new CSA::Torleren.Platform.Collections.Generic.TableInt<TagValue>());
            Module1.valueCache = (TagValueCache*)_cache;
        }

        private TagValueTableRoot* Root
        {
            get { return (TagValueTableRoot*)((byte*)_cache + 4); }
        }

        public void Dispose()
        {
            // Clearing the global first keeps later calls from reaching a cache whose root is
            // being freed. The root is found through _cache, so this still works after a test has
            // nulled the global itself.
            Module1.valueCache = null;
            Module1.TagValueTableRootFree(Root);
            Marshal.FreeHGlobal(_cache);
        }

        [Fact]
        public void ACreatedValueIsHeldUnderItsHandleUntilItIsFreed()
        {
            short error = -1;
            // A new handle is non-negative and error is set to 0; error starts at -1 so the test
            // can see it was written.
            int hVal = Module1.CSAValueCreate(&error);
            Assert.True(hVal >= 0);
            Assert.Equal(0, error);

            Assert.Equal(0, Module1.CSAValueSetAsInt(hVal, 0, 42));
            error = -1;
            Assert.Equal(42, Module1.CSAValueGetAsInt(hVal, 0, &error));
            Assert.Equal(0, error);

            // After Free, both get and set on the handle give 274, the same code as for a handle
            // that was never made.
            Assert.Equal(0, Module1.CSAValueFree(hVal));
            Module1.CSAValueGetAsInt(hVal, 0, &error);
            Assert.Equal(274, error);
            Assert.Equal(274, Module1.CSAValueSetAsInt(hVal, 0, 1));
        }

        [Fact]
        public void FreeingAHandleTwiceOrOneNeverMadeGivesInvalidArgument()
        {
            short error;
            int hVal = Module1.CSAValueCreate(&error);

            Assert.Equal(0, Module1.CSAValueFree(hVal));
            Assert.Equal(274, Module1.CSAValueFree(hVal));
            // A handle 1000 past a live one and -1 are rejected the same way as a freed handle,
            // with 274.
            Assert.Equal(274, Module1.CSAValueFree(hVal + 1000));
            Assert.Equal(274, Module1.CSAValueFree(-1));
        }

        [Fact]
        public void EachValueHasItsOwnHandleAndFreeingOneKeepsTheOthers()
        {
            short error;
            int first = Module1.CSAValueCreate(&error);
            int second = Module1.CSAValueCreate(&error);
            Assert.NotEqual(first, second);
            Module1.CSAValueSetAsInt(first, 0, 1);
            Module1.CSAValueSetAsInt(second, 0, 2);

            // Freeing the first handle and creating a third leaves the second's 2 intact, and the
            // third reads back its own 3.
            Assert.Equal(0, Module1.CSAValueFree(first));
            int third = Module1.CSAValueCreate(&error);
            Module1.CSAValueSetAsInt(third, 0, 3);

            Assert.Equal(2, Module1.CSAValueGetAsInt(second, 0, &error));
            Assert.Equal(0, error);
            Assert.Equal(3, Module1.CSAValueGetAsInt(third, 0, &error));
        }

        [Fact]
        public void WithoutAValueCacheTheEntryPointsReportAnError()
        {
            // With no cache, Create returns -1 and the calls report 256; Dispose still frees the
            // root through _cache.
            Module1.valueCache = null;
            short error = 0;

            Assert.Equal(-1, Module1.CSAValueCreate(&error));
            Assert.Equal(256, error);
            Assert.Equal(256, Module1.CSAValueFree(0));
        }

        [Fact]
        public void ACopyIsAValueOfItsOwn()
        {
            short error;
            int source = Module1.CSAValueCreate(&error);
            Module1.CSAValueSetAsInt(source, 0, 5);

            // ValueCopy makes a new handle with a separate value: setting the source to 6
            // afterwards leaves the copy at 5.
            int copy = Module1.ValueCopy((TagValueCache*)_cache, source, &error);
            Assert.Equal(0, error);
            Assert.NotEqual(source, copy);
            Module1.CSAValueSetAsInt(source, 0, 6);

            Assert.Equal(5, Module1.CSAValueGetAsInt(copy, 0, &error));
            // An unknown source gives -1 with error 274.
            Assert.Equal(-1, Module1.ValueCopy((TagValueCache*)_cache, source + 1000, &error));
            Assert.Equal(274, error);
        }

        [Fact]
        public void AValueKeepsItsTypeWhenSetFromAnotherAndRejectsWhatDoesNotFit()
        {
            short error;
            int hVal = Module1.CSAValueCreate(&error);
            Module1.CSAValueSetAsInt(hVal, 0, 42);

            // Setting the integer value from the string 7 keeps its type Integer, and its text
            // reads back as 7.
            Assert.Equal(0, SetAsString(hVal, "7"));
            CSAValueType type;
            sbyte* text = stackalloc sbyte[16];
            // text is a 16-byte stack buffer and its size is passed along; new string reads it up
            // to the terminating zero.
            Assert.Equal(0, Module1.CSAValueGetAsByteString(hVal, 0, &type, text, 16, 0));
            Assert.Equal(CSAValueType.Integer, type);
            Assert.Equal("7", new string(text));

            // 1e20 is beyond int range and the set returns 257, "seven" is not a number and
            // returns 256, and reading at index 1 gives 259. None of these changes the stored 7.
            Assert.Equal(257, Module1.CSAValueSetAsDouble(hVal, 0, 1e20));
            Assert.Equal(256, SetAsString(hVal, "seven"));
            Assert.Equal(259, Module1.CSAValueGetAsString(hVal, 1, text, 16, 0));
            Assert.Equal(7, Module1.CSAValueGetAsInt(hVal, 0, &error));
        }

        private static short SetAsString(int hVal, string text)
        {
            // The string is copied into a zero-terminated ANSI buffer, which is freed in finally
            // even if the call throws.
            IntPtr ansi = Marshal.StringToHGlobalAnsi(text);
            try
            {
                return Module1.CSAValueSetAsString(hVal, 0, (sbyte*)ansi);
            }
            finally
            {
                Marshal.FreeHGlobal(ansi);
            }
        }
    }

    /// <summary>
    /// 006's licence count: the licence tracker laid out as the native half makes it (the point
    /// count map roots at offsets 8 and 12, the point enumerator root at 16, the total at 20).
    /// </summary>
    public unsafe class LicensedPointTests : IDisposable
    {
        /// <summary>
        /// AllocHGlobal does not clear memory, so the constructor zeroes the total at offset 20 by
        /// hand.
        /// </summary>
        private readonly IntPtr _tracker = Marshal.AllocHGlobal(24);

        public LicensedPointTests()
        {
            // Both maps start empty and are keyed by TagReference.
            foreach (int offset in new[] { 8, 12 })
            {
                PointCountMapRoot* map = (PointCountMapRoot*)((byte*)_tracker + offset);
                Module1.PointCountMapRootInit(map);
                Module1.PointCountMapRootSet(map, new Dictionary<TagReference, int>());
            }
            Module1.PointCountEnumeratorRootInit(Enumerator);
            *(int*)((byte*)_tracker + 20) = 0;
        }

        private LicensedTags* Tracker
        {
            get { return (LicensedTags*)_tracker; }
        }

        private PointCountEnumeratorRoot* Enumerator
        {
            get { return (PointCountEnumeratorRoot*)((byte*)_tracker + 16); }
        }

        public void Dispose()
        {
            // Each root is freed with the free call matching its init before the block is
            // released.
            Module1.PointCountMapRootFree((PointCountMapRoot*)((byte*)_tracker + 8));
            Module1.PointCountMapRootFree((PointCountMapRoot*)((byte*)_tracker + 12));
            Module1.PointCountEnumeratorRootFree(Enumerator);
            Marshal.FreeHGlobal(_tracker);
        }

        [Fact]
        public void ATagCountsItsLargestPointCountOnce()
        {
            // Traced: Pump1 with 4 gives 4, and PUMP1 with 10 is the same tag regardless of case
            // and lifts the count to 10. Adding 3 and then 10 again leaves 10, and Valve adds 1
            // for 11. Each tag counts its largest value once.
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "Pump1"), 4);
            Assert.Equal(4, Module1.LicensedTagsPointCount(Tracker));
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "PUMP1"), 10);
            Assert.Equal(10, Module1.LicensedTagsPointCount(Tracker));
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "Pump1"), 3);
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "Pump1"), 10);
            Assert.Equal(10, Module1.LicensedTagsPointCount(Tracker));
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "Valve"), 1);
            Assert.Equal(11, Module1.LicensedTagsPointCount(Tracker));
        }

        [Fact]
        public void TheCountedTagsAreReadOnePointAtATime()
        {
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "Pump1"), 4);
            Module1.LicensedTagsAdd(Tracker, new TagReference("Plant", "Valve"), 1);
            Module1.LicensedTagsAdd(Tracker, new TagReference("", "Pump1"), 6);

            var read = new Dictionary<string, int>();
            LICENSED_POINT point;
            // Passing true starts the walk. Each call fills point, and a tag name whose first
            // character is zero marks the end.
            Module1.LicensedTagsGetPoints(Tracker, &point, true);
            while (point.szTag[0] != 0)
            {
                // Add throws on a repeated key, so the loop also checks that each tag is read only
                // once.
                read.Add(new string(point.szCluster) + "." + new string(point.szTag), point.nPoints);
                Module1.LicensedTagsNextPoint(Tracker, &point);
            }

            // Pump1 was added with 4 and then 6 and reads 6, and the end marker leaves nPoints at
            // 0.
            Assert.Equal(new Dictionary<string, int> { { ".Pump1", 6 }, { "Plant.Valve", 1 } }, read);
            Assert.Equal(0, point.nPoints);
        }
    }
}
