// Native structures whose fields the managed code reads: the fields at the offsets the code
// implies (32-bit layout); the rest of each structure is the native half's.

internal struct AlarmControlBlock { }
internal struct ALMRUNTIME { }
internal struct ANAALMRDB { }
internal struct TSANAALMRDB { }
internal struct _EVENT { }
internal struct ARGANARDB { }
internal struct AlarmBrowseWrapper { }
internal struct CRegKey { }
internal struct CODETBL { }
internal struct ALM_SET { }
internal struct _ALM_CLUSTER_SLID { }
internal struct CHandle { }

namespace ATL
{
    internal struct CComBSTR { }
    internal struct CAtlException { }
}
