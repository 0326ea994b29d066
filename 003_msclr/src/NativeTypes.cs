// Native types of the image's native half that the managed code uses only through pointers:
// opaque here, their layout is the native half's (32-bit).

// The tree iterator goes by two names; std.cf is the type.
global using TreeIterator = std.cf;
// TreeContainer is std.cu under its other name.
global using TreeContainer = std.cu;
// Names of std types used without their namespace.
global using ByteBuffer = std.ByteBuffer;
global using BrowseRecordBlock = std.BrowseRecordBlock;

internal struct _bstr_t
{
    internal struct Data_t { }
}

internal struct _EXCEPTION_POINTERS { }
internal struct _REQUEST_INFO { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct _s__ThrowInfo { }
internal struct _variant_t { }

/// <summary>Whether an alarm count waits for its result (the native enum AlarmCountBlock::Mode).</summary>
internal static class AlarmCountBlock
{
    internal enum Mode
    {
        Blocking,
        NonBlocking
    }
}

/// <summary>Whether an alarm count's error is trapped (the native enum AlarmCountError::Mode).</summary>
internal static class AlarmCountError
{
    internal enum Mode
    {
        ModeErrorTrap
    }
}

internal struct CACHEREC { }
internal struct CacheUintPair { }
internal struct CATEGORY { }
internal struct CICODE { }
internal struct CiColour { }
internal struct CiDimension { }
internal struct CiGfxMetafile { }
internal struct CiGfxObject { }
internal struct CiHls { }
internal struct CiHsv { }
internal struct CiLogDevice { }
internal struct CiPoint { }
internal struct CiPrivilege { }
internal struct CiRange { }
internal struct CiRealRange { }
internal struct CiRect { }
internal struct CiRegion { }
internal struct CiString { }
internal struct CLID_V { }
internal struct DATA_BROWSE_OPEN { }
internal struct HARDALMRUNTIME { }
internal struct HARDDEVICE { }
internal struct HKEY__ { }
internal struct IUnknown { }
internal struct LoginHash { }
internal struct NativeStringArray { }
internal struct PageTable { }
internal struct QUETBL { }
internal struct RecordId { }
internal struct RegionHandle { }
internal struct SlidPair { }
internal struct SLIST { }
internal struct SYMFIND { }
internal struct tagVARIANT { }
internal struct TreeMap { }
internal struct UintCachePair { }
internal struct UintPair { }
internal struct UintSlidPair { }
internal struct UsrHwParams { }
internal struct VERID { }
internal struct ALM_CACHE { }
internal struct NOTIFYPOST { }
internal struct HARDINST_TBL { }
internal struct ARGDIGRDB { }
internal struct TSDIGALMRDB { }
internal struct RID_REQ { }
internal struct Q_DATA { }
internal struct DIGALMRDB { }
internal struct ARGDIGRUNTIME { }
internal struct ALM_REQ { }
internal struct ADVALMRDB { }
internal struct TreeNodeAllocator { }
internal struct ListNodeAllocator { }
internal struct ChainNodeAllocator { }
