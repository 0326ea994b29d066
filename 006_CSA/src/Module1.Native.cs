// The native half's functions and globals that the managed code names: each declared as its
// call sites use it and imported from NativeLibrary. No managed body is written for any of them.
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    /// <summary>
    /// The library that holds this part's native half (the C++ code of the same image, which is not
    /// here). Every native function of this part is imported from it.
    /// </summary>
    internal const string NativeLibrary = "csa_native";

    /// <summary>The CSA instance the entry points forward to; null until the host has made it.</summary>
    internal static CSA.CSAToPSI* toPsi;

    /// <summary>The instance the callbacks (remote tag added, normal exit) work on.</summary>
    internal static CSA.CSAToPSI* currentToPsi;

    /// <summary>The value cache the CSAValue entry points forward to; null until the host has made it.</summary>
    internal static CSA.CSATagValueCache* valueCache;

    // The instance's tags, subscriptions, clusters and statistics.
    [DllImport(NativeLibrary)] internal static extern short TagsAdd(CSA.CSAToPSI* p0, sbyte** p1, sbyte** p2, int p3);
    [DllImport(NativeLibrary)] internal static extern int Resolve(CSA.CSAToPSI* p0, sbyte* p1, sbyte* p2, short* p3);
    [DllImport(NativeLibrary)] internal static extern short Unresolve(CSA.CSAToPSI* p0, int p1);
    [DllImport(NativeLibrary)] internal static extern int Subscribe(CSA.CSAToPSI* p0, sbyte* p1, sbyte* p2, sbyte* p3, uint p4, double p5, ScaleMode p6, short* p7, byte p8, byte p9, byte p10, byte p11);
    [DllImport(NativeLibrary)] internal static extern int SubscribeConstant(CSA.CSAToPSI* p0, sbyte* p1, short* p2);
    [DllImport(NativeLibrary)] internal static extern short Unsubscribe(CSA.CSAToPSI* p0, int p1);
    [DllImport(NativeLibrary)] internal static extern short UnsubscribeConstant(CSA.CSAToPSI* p0, int p1);
    [DllImport(NativeLibrary)] internal static extern byte SubscriptionHasValueChanged(CSA.CSAToPSI* p0, int p1);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetValueProperties(CSA.CSAToPSI* p0, int p1, CSAValueType* p2, ulong* p3, ulong* p4, ulong* p5, ulong* p6);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetValueQuality(CSA.CSAToPSI* p0, int p1, CtQuality* p2);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetValueQualityAsString(CSA.CSAToPSI* p0, CtQuality* p1, sbyte* p2, int p3);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetValueQualityAsError(CSA.CSAToPSI* p0, int p1);
    [DllImport(NativeLibrary)] internal static extern long SubscriptionGetTimestamp(CSA.CSAToPSI* p0, int p1, short* p2);
    [DllImport(NativeLibrary)] internal static extern long SubscriptionGetQualityTimestamp(CSA.CSAToPSI* p0, int p1, short* p2);
    [DllImport(NativeLibrary)] internal static extern long SubscriptionGetValueTimestamp(CSA.CSAToPSI* p0, int p1, short* p2);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetValueAsString(CSA.CSAToPSI* p0, int p1, int p2, sbyte* p3, int p4, byte p5);
    [DllImport(NativeLibrary)] internal static extern int SubscriptionGetValueAsInt(CSA.CSAToPSI* p0, int p1, int p2, short* p3);
    [DllImport(NativeLibrary)] internal static extern uint SubscriptionGetValueAsULong(CSA.CSAToPSI* p0, int p1, int p2, short* p3);
    [DllImport(NativeLibrary)] internal static extern double SubscriptionGetValueAsDouble(CSA.CSAToPSI* p0, int p1, int p2, short* p3);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetTag(CSA.CSAToPSI* p0, int p1, sbyte* p2, int p3, SubGetTagMode p4);
    [DllImport(NativeLibrary)] internal static extern short SubscriptionGetElement(CSA.CSAToPSI* p0, int p1, sbyte* p2, int p3);
    [DllImport(NativeLibrary)] internal static extern short TagGetCachedProperty(CSA.CSAToPSI* p0, sbyte* p1, sbyte* p2, sbyte* p3, int p4);
    [DllImport(NativeLibrary)] internal static extern short ClusterAdd(CSA.CSAToPSI* p0, sbyte* p1);
    [DllImport(NativeLibrary)] internal static extern short ClusterEnable(CSA.CSAToPSI* p0, sbyte* p1);
    [DllImport(NativeLibrary)] internal static extern short ClusterDisable(CSA.CSAToPSI* p0, sbyte* p1);
    [DllImport(NativeLibrary)] internal static extern short ClusterStatus(CSA.CSAToPSI* p0, sbyte* p1);
    [DllImport(NativeLibrary)] internal static extern void ResetStats();

    // The kernel's calls (named KernelApi by the buffers).
    [DllImport(NativeLibrary)] internal static extern void* InstanceHandle();
    [DllImport(NativeLibrary)] internal static extern void FreeTag(void* p0, int p1);

    // The runtime database (RuntimeDatabaseWrapper): a table opened by name gives a handle.
    [DllImport(NativeLibrary)] internal static extern short rdbOpen(sbyte* p0, short p1);
    [DllImport(NativeLibrary)] internal static extern void rdbClose(short p0);
    [DllImport(NativeLibrary)] internal static extern int rdbNoRec(short p0);
    [DllImport(NativeLibrary)] internal static extern void* rdbFirstRec(short p0);
    [DllImport(NativeLibrary)] internal static extern void* rdbNextRec(short p0);
    [DllImport(NativeLibrary)] internal static extern short rdbSizeRecord(short p0);
}
