// Native structures whose fields the managed code reads: the fields at the offsets the code
// implies (32-bit layout, packed: the code reads the alarm runtime raw at odd offsets); the rest of
// each structure is the native half's. Where the code names one field in several ways, the names
// share one offset.
using System.Runtime.InteropServices;

/// <summary>
/// The runtime block of one alarm, shared by every alarm kind; the kinds' own blocks
/// (ANAALMRUNTIME, ARGANARUNTIME, ARGDIGRUNTIME, HRESALMRUNTIME) begin with it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 80)]
public unsafe struct ALMRUNTIME
{
    [FieldOffset(0)] public short ByPriority;    // suppression by priority on (multi-state)
    [FieldOffset(20)] public short iClass;       // at 20 (read): the alarm's class
    [FieldOffset(26)] public short iState;       // at 26 (read): the state word (bit 512: disabled)
    [FieldOffset(26)] public short wState;
    [FieldOffset(35)] public void* pvRDB;        // at 35 (read): the alarm's configuration block
    [FieldOffset(35)] public void* pRDB;
    [FieldOffset(76)] public int iAlarmId;       // at 76 (read): the alarm's id
}

/// <summary>The analog alarm's runtime block.</summary>
[StructLayout(LayoutKind.Explicit, Size = 84)]
public struct ANAALMRUNTIME
{
    [FieldOffset(0)] public ALMRUNTIME Header;
    [FieldOffset(80)] public byte bValueChanged;
    [FieldOffset(81)] public byte bSetPointChanged;
}

/// <summary>The second analog kind's runtime block.</summary>
[StructLayout(LayoutKind.Explicit, Size = 104)]
public struct ARGANARUNTIME
{
    [FieldOffset(0)] public ALMRUNTIME Header;
    [FieldOffset(26)] public short wState;
    [FieldOffset(80)] public float f1;
    [FieldOffset(84)] public float f2;
    [FieldOffset(88)] public int iCount;
    [FieldOffset(92)] public int iTransitionTime;
    [FieldOffset(96)] public short wCurrState;
    [FieldOffset(98)] public short wTransition;
}

/// <summary>The multi-state digital alarm's runtime block.</summary>
[StructLayout(LayoutKind.Explicit, Size = 88)]
public unsafe struct ARGDIGRUNTIME
{
    [FieldOffset(0)] public ALMRUNTIME Header;
    [FieldOffset(26)] public short State;
    [FieldOffset(35)] public ARGDIGRDB* RDB;
    [FieldOffset(80)] public int LastValueChange;
    [FieldOffset(84)] public byte EvaluateOnce;
}

/// <summary>The pending time stamp of a high-resolution alarm.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HRES
{
    public short hQue;
    public short Status;
    public int Time;
    public uint milliSec;
    public byte Active;
}

/// <summary>The high-resolution alarm's runtime block.</summary>
[StructLayout(LayoutKind.Explicit, Size = 104)]
public unsafe struct HRESALMRUNTIME
{
    [FieldOffset(0)] public ALMRUNTIME Header;
    [FieldOffset(26)] public short State;
    [FieldOffset(35)] public HresAlarmDatabase* RDB;
    [FieldOffset(80)] public HRES Hres;
    [FieldOffset(96)] public short NewValue;
    [FieldOffset(98)] public byte Init;
}

/// <summary>
/// A tag reference: the tag's handle in the tag table (-1: the source names no tag) and its
/// subscription handle (-1: not subscribed).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct TAGREF
{
    public int hTag;
    public int hSubsTag;
}

/// <summary>An alarm input's tag reference and its NOT flag.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct LONETAGREF
{
    public TAGREF TagRef;
    public byte bNot;
}

/// <summary>The delay of one limit: the time the condition has held.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SYNC
{
    public int iDelay;
    public int iStart;
}

/// <summary>The value source of an analog alarm.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ANASOURCES
{
    public LONETAGREF sSource;
}

/// <summary>The setpoint source of an analog alarm.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SETPOINTSOURCES
{
    public LONETAGREF sSetPoint;
}

/// <summary>The inputs A and B of a digital alarm.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DIGSOURCES
{
    public LONETAGREF sSource1;
    public LONETAGREF sSource2;
}

/// <summary>The analog alarm's configuration block.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ANAALMRDB
{
    public ANASOURCES sSourcesY;
    public SETPOINTSOURCES sSourcesSetPoint;
    public float fHigh;
    public float fHighHigh;
    public float fLow;
    public float fLowLow;
    public float fDeviation;
    public float fDeadBand;
    public float fRate;
    public SYNC sHighDelay;
    public SYNC sHighHighDelay;
    public SYNC sLowDelay;
    public SYNC sLowLowDelay;
    public SYNC sDeviationDelay;
}

/// <summary>The time-stamped analog alarm's configuration block.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct TSANAALMRDB
{
    public ANASOURCES sSourcesY;
    public SETPOINTSOURCES sSourcesSetPoint;
    public float fHigh;
    public float fHighHigh;
    public float fLow;
    public float fLowLow;
    public float fDeviation;
    public float fDeadBand;
    public float fRate;
    public SYNC sHighDelay;
    public SYNC sHighHighDelay;
    public SYNC sLowDelay;
    public SYNC sLowLowDelay;
    public SYNC sDeviationDelay;
}

/// <summary>The digital alarm's configuration block.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DIGALMRDB
{
    public DIGSOURCES sSourcesY;
    public SYNC sYDelay;
}

/// <summary>The time-stamped digital alarm's configuration block.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct TSDIGALMRDB
{
    public DIGSOURCES sSourcesY;
    public SYNC sYDelay;
}

/// <summary>The advanced alarm's configuration block.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ADVALMRDB
{
    public DIGSOURCES sSourcesADV;
    public SYNC sADVDelay;
}

/// <summary>The second analog kind's configuration block.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ARGANARDB
{
    public LONETAGREF ltrVAR_TAG;
    public LONETAGREF ltrSETPOINTTAG;
    public LONETAGREF ltrTRIGGER_TAG;
    public float fHiHiLim;
    public float fHiLim;
    public float fLoLim;
    public float fLoLoLim;
    public float fDeadband;
    public float fHisteresis;
    public float fRampUp;
    public int iOnDelay;
    public byte bSelfAcknowledge;
}

/// <summary>The suppression group of a multi-state digital alarm.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ARGDIGDB
{
    public ushort Group;
    public short Threshold;
}

/// <summary>The multi-state digital alarm's configuration block: inputs A, B, C and the states it resends.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct ARGDIGRDB
{
    public LONETAGREF VarA;
    public LONETAGREF VarB;
    public LONETAGREF VarC;
    public ARGDIGDB ArgDigDB;
    public byte UnackInternal;
    public fixed byte Resend[8];
}

/// <summary>The high-resolution alarm's configuration block: the alarm input and the timer tag.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HresAlarmDatabase
{
    public LONETAGREF Var;
    public LONETAGREF Timer;
}

/// <summary>
/// A tag's value as the runtime hands it to an alarm input: its type, value, time and quality.
/// The code names the time, the quality and the value in several ways.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
public unsafe struct ELEMENT
{
    [FieldOffset(0)] public int ivType;
    [FieldOffset(8)] public void* pvPrimitive;   // the value: an int, or a double for type 2
    [FieldOffset(16)] public ulong iTime0;
    [FieldOffset(16)] public ulong Time;
    [FieldOffset(16)] public ulong stTime;
    [FieldOffset(24)] public ulong ilQuality0;
    [FieldOffset(24)] public ulong qwQuality;
    [FieldOffset(24)] public long wFlags;
    [FieldOffset(32)] public int Value;
    [FieldOffset(40)] public double dwValue;
}

/// <summary>A variable-change notification from a device: its guid and time stamp.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct ALM_NOTIFY_VAR_MSG_EX
{
    public int guid;
    public ulong stTimeStamp;
    public fixed sbyte szCluster[65];
    public fixed sbyte szTag[255];
}

/// <summary>The progress of a long alarm server operation.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ALM_PROGRESS_COUNTER
{
    public int nProgress;
    public int nMaximum;
    public int bFinished;
}

/// <summary>The 97-byte header of an alarm property request; its value follows the header when sent.</summary>
[StructLayout(LayoutKind.Explicit, Size = 97)]
internal unsafe struct ALM_PROP_REQ
{
    [FieldOffset(0)] public short Type;
    [FieldOffset(2)] public short nHistoryCommand;
    [FieldOffset(4)] public short nPCHistoryCommandCount;
    [FieldOffset(6)] public fixed sbyte szClusterName[65];
    [FieldOffset(71)] public long TimeStamp;
    [FieldOffset(79)] public int nTotalLength;
    [FieldOffset(83)] public void* pValueBuffer;
}

/// <summary>The time status and change time of an alarm property.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct AlarmPropTag
{
    public int AlmMgrTimeStatus;
    public ulong szTime;
}

/// <summary>An alarm property of a device, and its type.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct AlarmDevicePropTag
{
    public AlarmPropTag AlarmPropTag;
    public int AlmPropType;
}

/// <summary>An analog alarm property: its limit, as a float or a long.</summary>
[StructLayout(LayoutKind.Explicit, Size = 128)]
internal struct AnaAlarmPropTag
{
    [FieldOffset(0)] public AlarmDevicePropTag AlarmDevicePropTag;
    [FieldOffset(116)] public float AlarmLimit;   // at 116 (read): the limit
    [FieldOffset(120)] public long lAlarmLimit;   // at 120 (read): the limit as a long
}

/// <summary>A digital alarm's device property.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DigAlarmDevicePropTag
{
    public AlarmDevicePropTag AlarmDevicePropTag;
}

/// <summary>A digital alarm property.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct DigAlarmPropTag
{
    public DigAlarmDevicePropTag DigAlarmDevicePropTag;
}

/// <summary>The archiving settings handed to the alarm database.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct ArchivingConfiguration
{
    public void* _Reserved;
}

/// <summary>A device alarm notification waiting in the device alarms queue.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal unsafe struct DRIALARM
{
    public void* hAlarmID;
    public short hDRIServerTranID;
    public int hDRITagHandle;
    public int status;
}

/// <summary>A native slot holding the GC handle of an evaluator.</summary>
internal unsafe struct EvaluatorHandle
{
    public void* m_gcHandle;
}

/// <summary>A native slot holding the GC handle of a notification.</summary>
internal unsafe struct NotificationHandle
{
    public void* m_gcHandle;
}

internal unsafe partial struct _bstr_t
{
    public Data_t* m_Data;

    internal partial struct Data_t
    {
        public uint m_RefCount;
    }
}

namespace std
{
    internal unsafe partial struct AlarmTree
    {
        public TreeContainer._Node* myhead;
        public uint mysize;
    }

    internal unsafe partial struct ContainerIterator
    {
        public ElementPointer* _pnext;
    }

    internal unsafe partial struct NodeList3
    {
        public TreeContainer._Node* myhead;
    }
}

/// <summary>The bits of an alarm's state word: the input states (BIT_MASK), on, the status bits, acknowledged, update.</summary>
internal enum INT
{
    BIT_MASK = 0x0007,
    ON = 0x0008,
    OS_STS = 0x0010,
    OATS_STS = 0x0020,
    STS_MASK = 0x0030,
    ACKED = 0x0100,
    UPDATE = 0x4000,
}

/// <summary>The status bits of an alarm's state and the kinds of new value of a high-resolution alarm.</summary>
internal enum ALMINT
{
    NEW_NONE = 0,
    NEW_ON = 1,
    INT_STS_MASK = 0x0030,
}

/// <summary>The detail flags of an alarm's state word.</summary>
internal enum ALMDTLFLAG
{
    TRANSTATE_OFF = 0x0800,
}

/// <summary>The flags of an element: its last read and write succeeded.</summary>
internal enum ELEMFLAG
{
    READSUCCESS = 0x1,
    WRITESUCCESS = 0x2,
}

/// <summary>The alarm queues a high-resolution alarm's transition goes to.</summary>
internal enum ALMQKEY
{
    NORMAL_ON,
    NORMAL_OFF,
    OOS_ON,
    OOS_OFF,
}

/// <summary>The formats of a high-resolution alarm's timer tag (the HresType parameter).</summary>
internal enum TIME
{
    DATE,
    MILLISEC,
    HHMMSSMIL,
    HHMMSS,
    SECONDS,
    HHMMSS24,
    HHMMSS24_MILLISEC,
    HHMMSS24_MILLISEC2,
    DATE_WINDOWS,
    DATE_WINDOWS_MILLISEC,
    DATE_WINDOWS_MILLISEC2,
}

/// <summary>The high-resolution time stamping shared by all high-resolution alarms.</summary>
internal struct HRESTIME
{
    /// <summary>Set once the evaluation delay of the timer subscriptions has been worked out.</summary>
    internal static bool s_initialised;
}
