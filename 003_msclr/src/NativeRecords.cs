// Native structures whose fields the managed code reads: the fields at the offsets the code
// implies (32-bit layout, packed: the code reads them at odd offsets); the rest of each structure
// is the native half's.
//
// "at N (read)" marks an offset the code itself reads or writes raw; "placed" marks a field the
// code names only, put in a gap no raw access uses, so that it overlaps nothing the code reads.
using System.Runtime.InteropServices;

/// <summary>One alarm-list control block; the blocks lie 522 bytes apart in the control block table.</summary>
[StructLayout(LayoutKind.Explicit, Size = 522)]
internal unsafe struct AlarmControlBlock
{
    // at 0 (read): in-use byte; at 1: window handle; at 3: first animation number; at 5: the
    // short sent with message 208; at 94: document focus; at 181, 187..206, 211, 218 (bNoDraw):
    // cleared or set on initialise. Read raw by the code, not named.
    [FieldOffset(7)] public short nFormat;         // at 7 (read): display format, -1 none
    [FieldOffset(9)] public short nFont;           // at 9 (read): font, -1 none
    [FieldOffset(11)] public short nCategory;      // at 11 (read): category, -1 all
    [FieldOffset(13)] public fixed sbyte sName[65];// at 13 (read): page name, 65 bytes (strcpy_s)
    [FieldOffset(78)] public short nNumRecs;       // at 78 (read): rows per page (hAn .. hAn + count)
    [FieldOffset(84)] public int nOffset;          // at 84 (read): record offset
    [FieldOffset(88)] public short nStart;         // at 88 (read): 1-based page = offset / rows + 1
    [FieldOffset(92)] public short nDspType;       // at 92 (read): display type (switched on)
    // placed:
    [FieldOffset(95)] public fixed sbyte sFunction[32];
    [FieldOffset(127)] public short nOldPriority;
    [FieldOffset(129)] public short nDspMode;
    [FieldOffset(131)] public short nSortMode;
    [FieldOffset(133)] public short nCatFilter;
    [FieldOffset(135)] public short nLexID;
    [FieldOffset(137)] public short nReqCnt;
    [FieldOffset(139)] public byte bState;
    [FieldOffset(140)] public byte xBeingEdited;
    [FieldOffset(141)] public short nRecInPage;
    [FieldOffset(143)] public short m_nCbMode;
    [FieldOffset(145)] public void* cs;            // the request entries (_REQUEST_INFO)
    [FieldOffset(149)] public char* pKey;          // sort key text (UTF-16)
    [FieldOffset(153)] public void* pMarkerNames;
    [FieldOffset(261)] public short dvID;          // at 261 (read): view handle, -1 none
    [FieldOffset(263)] public fixed sbyte sFilterName[255]; // at 263 (read, cleared on close): 255 bytes (strcpy_s)
}

/// <summary>A runtime alarm as the alarm functions see it.</summary>
[StructLayout(LayoutKind.Explicit)]
internal unsafe struct ALMRUNTIME
{
    [FieldOffset(20)] public ushort wType;         // at 20 (read): alarm type (7: Log)
    [FieldOffset(31)] public void* pObj;           // at 31 (read): the alarm's database record / event
    // placed:
    [FieldOffset(0)] public sbyte* ptrAlarmRec;    // the configured record: labels at 56, 121, .. 511, 577
    [FieldOffset(4)] public short hCluster;
    [FieldOffset(6)] public short hMsg;
    [FieldOffset(8)] public int iActiveTime;
    [FieldOffset(12)] public int m_AlarmStatus;
    [FieldOffset(16)] public short shDigAlarmFlags;
    [FieldOffset(40)] public fixed sbyte n24ShelvingText[65];
    [FieldOffset(105)] public fixed sbyte nTemporaryText[65];
}

/// <summary>The database record of an analog alarm (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ANAALMRDB
{
    public short shPriority;
    public float fHighHigh;
    public float fHigh;
    public float fLow;
    public float fVeryHigh;
    public float fDeviation;
    public float fRate;
    public float fPriDeadband;
}

/// <summary>The database record of a time-stamped analog alarm (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct TSANAALMRDB
{
    public short shPriority;
    public float fHighHigh;
    public float fHigh;
    public float fLow;
    public float fVeryHigh;
    public float fDeviation;
    public float fRate;
    public float fPriDeadband;
}

/// <summary>The database record of an argyle analog alarm: its analog part, then its own limits (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ARGANARDB
{
    public ANAALMRDB PidRec;
    public float fDeviation;
    public float fRate;
}

/// <summary>An alarm's event.</summary>
[StructLayout(LayoutKind.Explicit)]
internal struct _EVENT
{
    [FieldOffset(40)] public int dwOnTime;         // at 40 (read): on time
    [FieldOffset(48)] public int dwOffTime;        // at 48 (read): off time
    [FieldOffset(56)] public int dwRetTime;        // at 56 (read): third event time
    // placed:
    [FieldOffset(0)] public int hOperMsg;
    [FieldOffset(4)] public int dwMetaHandle;
}

/// <summary>The native side of a browse session (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct AlarmBrowseWrapper
{
    public int hAgentBrowse;
    public short hTorlerenBrowse;
    public int pageTerminalPosition;
}

/// <summary>A code table entry (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct CODETBL
{
    public short nCodeType;
    public short nMode;
}

/// <summary>The 18-byte set-priority request sent to the alarm server (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ALM_SET
{
    public short uID;
    public short Value;
}

/// <summary>An alarm's cluster and server-local id (read by name only).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct _ALM_CLUSTER_SLID
{
    public short nCluster;
}

/// <summary>One entry of the native table table: 67 bytes apart, row count at 33.</summary>
[StructLayout(LayoutKind.Explicit, Size = 67)]
internal struct TABLE
{
    [FieldOffset(33)] public short wSize;          // at 33 (read)
}

/// <summary>ATL's registry key holder.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CRegKey
{
    public HKEY__* m_hKey;
    public HKEY__* m_hkParent;
    public uint m_dwAccess;
}

/// <summary>ATL's owned handle.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CHandle
{
    public void* m_h;
}

/// <summary>One entry of the native lexer's table, indexed by the handle LexCreate returns: the
/// kind of the current token and its integer value (read by name only).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct LEXTABLE
{
    public int nType;
    public int nInt;
}

namespace ATL
{
    /// <summary>ATL's BSTR holder: the BSTR is its only field.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CComBSTR
    {
        public char* m_str;
    }

    /// <summary>ATL's exception: the HRESULT is its only field.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CAtlException
    {
        public int m_hr;
    }
}
