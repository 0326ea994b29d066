// Native types of the image's native half that the managed code uses only through pointers:
// opaque here, their layout is the native half's (32-bit).
using System.Runtime.InteropServices;

namespace CSA
{
    /// <summary>
    /// The CSA instance of the process (the host sets <c>Module1.toPsi</c> and
    /// <c>Module1.currentToPsi</c> to it). The managed code reads it at byte offsets: the client
    /// root at 8, the local tag resolver root at 12, the task queue root at 16, the remote tag map
    /// root at 24, the subscription table root at 52, the cluster map root at 56, the browse session
    /// map root at 60, the licence tracker pointer at 68 and the normal-exit flag at 72.
    /// </summary>
    internal struct CSAToPSI { }

    /// <summary>The cache of tag values the host creates through CSAValueCreate; its value table root is at offset 4.</summary>
    internal struct CSATagValueCache { }

    /// <summary>
    /// The licence tracker of the instance: the point count map root at offset 8, the frame map
    /// root at 12, the point enumerator root at 16 and the running point total (int) at 20.
    /// </summary>
    internal struct LicensedTags { }
}

/// <summary>The host's wrapper of a client: a client root under another name.</summary>
internal struct CSAClientWrapper { }

/// <summary>A quality as the host's API passes it (OPC quality and its extensions).</summary>
internal struct CtQuality { }

/// <summary>
/// A local variable's definition as the local variables table of the runtime database holds it
/// (one record of the table).
/// </summary>
public struct LocalTagDefinition { }

// The roots: native slots that each hold a GC handle (as a 32-bit value) to one managed object.
// The code reads and writes the slot through an int*; Init allocates the handle, Set and Get
// change and read its target, Free frees it and clears the slot.

[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct AsyncTaskMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ClientRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ClusterMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct KernelTaskQueueRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct LocalTagResolverRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct PointCountEnumeratorRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct PointCountMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct RemoteTagAddedCallbackRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct RemoteTagMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct StatusHandlerMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct SubscriptionTableRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct SubsEventBufferMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct TagBrowseSessionMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct TagBrowseTaskMapRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct TagTableRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct TagValueTableRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct TaskCallbackRoot { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct TaskQueueRoot { }

// Enumerations the entry points pass through to the native half without naming a value: their
// values are the native half's and not known here.

/// <summary>How a subscription scales its tag's raw value.</summary>
internal enum ScaleMode { }

/// <summary>Which name of a subscription's tag CSASubscriptionGetTag writes.</summary>
internal enum SubGetTagMode { }

/// <summary>The subscription event a host callback is registered for.</summary>
internal enum SubsEvent { }

/// <summary>The service of a cluster a session is added for.</summary>
internal enum ClusterServiceType { }

/// <summary>
/// The kind of a value as the host's API reports it. Invalid is a missing value; None a type
/// the API has no kind for. The numbering is the native half's and not known here.
/// </summary>
internal enum CSAValueType
{
    Invalid,
    None,
    Integer,
    UnsignedLong,
    Real,
    String
}
