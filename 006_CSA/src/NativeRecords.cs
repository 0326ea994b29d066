// Native structures whose fields the managed code reads or writes (32-bit layout, packed); the
// name lengths are the product's (a cluster name of up to 64 characters, a tag name of up to 254,
// each with its terminating zero).
using System.Runtime.InteropServices;

/// <summary>
/// One tag's licensed points as the host exchanges them: the tag's cluster and name (ANSI, zero
/// terminated) and its point count. The host reads the counted tags one point at a time
/// (GetLicensedPoints, then GetNextLicensedPoint) and hands in the points counted by a remote
/// client component (CSAAddRemoteClientComponentPoint). A point with an empty tag name ends the
/// enumeration.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct LICENSED_POINT
{
    public fixed sbyte szCluster[65];
    public fixed sbyte szTag[255];
    public int nPoints;
}
