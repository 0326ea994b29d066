// Native types of the image's native half that the managed code uses only through pointers (or
// passes by value without reading): opaque here, their layout is the native half's (32-bit).

global using AllocatorRef = std.AllocatorRef;
global using ContainerIterator = std.ContainerIterator;
global using ElementAllocator = std.ElementAllocator;
global using ElementContainer = std.ElementContainer;
global using ElementPointer = std.ElementPointer;
global using HashList = std.HashList;
global using KeyComparer = std.KeyComparer;
global using KeyedPair = std.KeyedPair;
global using ListCore = std.ListCore;
global using ListCoreAlt = std.ListCoreAlt;
global using ListHost = std.ListHost;
global using ListIterator = std.ListIterator;
global using ListNodeHead = std.ListNodeHead;
global using ListValue = std.ListValue;
global using MemoryBlock = std.MemoryBlock;
global using NodeList = std.NodeList;
global using NodeList2 = std.NodeList2;
global using NodeValue = std.NodeValue;
global using PairArgument = std.PairArgument;
global using PairIterator = std.PairIterator;
global using PairSource = std.PairSource;
global using RangeIterator = std.RangeIterator;
global using RangeSource = std.RangeSource;
global using RuntimeMap = std.RuntimeMap;
global using SetResult = std.SetResult;
global using TreeIterator2 = std.TreeIterator2;
global using TreeNodeAllocator2 = std.TreeNodeAllocator2;
global using TreeNodeHost = std.TreeNodeHost;
global using TreeResult = std.TreeResult;
global using UintMap = std.UintMap;
global using VectorIterator = std.VectorIterator;
global using _Container_base0 = std._Container_base0;
global using _Iterator_base0 = std._Iterator_base0;
global using _Nonscalar_ptr_iterator_tag = std._Nonscalar_ptr_iterator_tag;
global using ahj = std.ahj;
global using ate = std.ate;
global using sb = std.sb;
global using sc = std.sc;
global using ListTree = std.ListTree;
global using TreeMapHolder = std.TreeMapHolder;

internal partial struct ALARM_DB_COMMAND_ENTRY { }
internal partial struct ALM_PROP_SET_STBY { }
internal partial struct ALM_PROP_TAG_INFO { }
internal partial struct ALM_REQ { }
internal partial struct ALM_SET { }
namespace ATL {
    internal partial struct BstrWrapper { }
    internal partial struct CAtlException { }
    internal partial struct CAtlReleaseManagedClassFactories { }
    internal partial struct CComCriticalSection { }
    internal partial struct CComVariant { }
    internal partial struct CHandle { }
    internal partial struct CRegKey { }
    internal partial struct ComHandleHolder { }
    internal partial struct ComPointerBase { }
    internal partial struct ComPointerHolder { }
    internal partial struct ComValueBase { }
    internal partial struct ComValueHolder { }
}
public partial struct AlarmDatabase { }
internal partial struct AlarmDevicePolledItem { }
internal partial struct AlarmEvaluatorWrapper { }
internal partial struct AlarmIODevice { }
internal partial struct AlarmInputCicodeSubscribedWrapper { }
internal partial struct AlarmPropMap { }
internal partial struct AlarmRuntimeObject { }
internal partial struct ArchivingSchedulerHandle { }
internal partial struct CActiveUserContext { }
internal partial struct CDBEvent { }
internal partial struct CDBEventSink { }
internal partial struct CDBServerAPI { }
public partial struct CICODE { }
internal partial struct CScxRegAPI { }
internal partial struct CSparseBuffer { }
internal partial struct CiString { }
internal partial struct CiStringComparerNoCase { }
internal partial struct DBCommandQueue { }
internal partial struct DRIAlarmsQueue { }
internal partial struct DatabaseHandle { }
internal partial struct DeviceTag { }
internal partial struct ITagDefinition
{
    internal partial struct DataType { }
}
namespace JaldeMex {
    namespace Alarm {
        namespace DB {
            namespace Server {
                internal partial struct AlarmRuntimeObject { }
                internal partial struct CiClientLeaseTable { }
                internal partial struct CiDBServerInstance { }
                internal partial struct CiEventJournal
                {
                    internal partial struct CiEventSink { }
                }
                internal partial struct CiRegistry { }
                internal partial struct TimestampedRuntimeObject { }
            }
        }
    }
}
internal partial struct LockedIntArray { }
internal partial struct LockedStringArray { }
internal partial struct ModuleLoadTarget { }
internal partial struct NativeHandleSlot { }
internal partial struct PairResult { }
internal partial struct PendingAllocator { }
internal partial struct PolledDevice
{
    internal partial struct CaseInsensitiveComparator { }
}
internal partial struct PolledDeviceSubscription { }
internal partial struct PolledItem { }
internal partial struct PropSetAllocator { }
internal partial struct QUEPCNOTIFY { }
internal partial struct QUETBL { }
internal partial struct Q_DATA { }
internal partial struct RangeResult { }
internal partial struct SAVE_COMMON { }
internal partial struct SCAN_ALARM_CALLBACK_BLOCK { }
internal partial struct SLID_V { }
internal partial struct SPCALARM { }
internal partial struct SafeArrayHandle { }
internal partial struct SafeArrayHandleOwner { }
internal partial struct ServerSettings { }
namespace Torleren {
    internal partial struct ByteAllocator { }
    namespace PelnoVik {
        namespace Alarm {
            namespace Server {
                internal partial struct AlarmInputCicodeSubscribedWrapper { }
            }
        }
    }
    internal partial struct TorlerenAllocator { }
}
internal partial struct WStringComparerNoCase { }
internal partial struct _ALARM_PENDING { }
internal partial struct _OBJECT_PROPERTY { }
internal partial struct _RTL_CRITICAL_SECTION { }
internal partial struct _USER_ACL { }
internal partial struct _bstr_t
{
    internal partial struct Data_t { }
}
internal partial struct _variant_t { }
internal partial struct ars { }
internal partial struct ato { }
internal partial struct awr { }
internal partial struct awu { }
internal partial struct awv { }
internal partial struct awx { }
internal partial struct awy { }
internal partial struct awz { }
internal partial struct axa { }
internal partial struct axb { }
internal partial struct case_independent_less { }
namespace common {
    internal partial struct DateTime { }
    internal partial struct Interval { }
}
namespace CrtImplementationDetails {
    internal partial struct LanguageSupport { }
}
internal partial struct fy
{
    internal partial struct BoxedType { }
}
internal partial struct random_access_iterator_tag { }
namespace std {
    internal partial struct AlarmDeviceSet { }
    internal partial struct AlarmDeviceSlotAssign { }
    internal partial struct AlarmMapIterator { }
    internal partial struct AlarmMapRange { }
    internal partial struct AlarmMapTree
    {
        internal partial struct _Node { }
    }
    internal partial struct AlarmPropKey { }
    internal partial struct AlarmPropMapBase { }
    internal partial struct AlarmPropOpAssign { }
    internal partial struct AlarmPropPairBase { }
    internal partial struct AlarmPropSet { }
    internal partial struct AlarmRuntimeKey { }
    internal partial struct AlarmRuntimePairBase { }
    internal partial struct AlarmRuntimeSet { }
    internal partial struct AlarmRuntimeSlotAssign { }
    internal partial struct AlarmTagKey { }
    internal partial struct AlarmTagPairBase { }
    internal partial struct AlarmTree { }
    internal partial struct AllocPointer { }
    internal partial struct Allocator { }
    internal partial struct AllocatorBase { }
    internal partial struct AllocatorHolder { }
    internal partial struct AllocatorRef { }
    internal partial struct BitIterator { }
    internal partial struct BitIterator2 { }
    internal partial struct BitRefIterator { }
    internal partial struct BitRefPosition { }
    internal partial struct BitReference { }
    internal partial struct BitVector { }
    internal partial struct BitVectorBuffer { }
    internal partial struct BitVectorHeader { }
    internal partial struct BitVectorStorage { }
    internal partial struct BitwiseAndOperand { }
    internal partial struct BitwiseOrOperand { }
    internal partial struct BoolPairBase { }
    internal partial struct BufferBase { }
    internal partial struct BufferRecord { }
    internal partial struct ByteAllocator { }
    internal partial struct ByteBuilder { }
    internal partial struct ByteStringHelper { }
    internal partial struct ByteStringRebinder { }
    internal partial struct CStringBuffer { }
    internal partial struct ComplementOperand { }
    internal partial struct ContainerIterator { }
    internal partial struct CopyTarget { }
    internal partial struct CounterHandle { }
    internal partial struct CursorBase { }
    internal partial struct DequeHolder { }
    internal partial struct DequeHolderBase { }
    internal partial struct DeviceTagComparer { }
    internal partial struct DeviceTagIterator { }
    internal partial struct DeviceTagMapBase { }
    internal partial struct DeviceTagMapRange { }
    internal partial struct DeviceTagNodeTree
    {
        internal partial struct _Node { }
    }
    internal partial struct DeviceTagSizeInfo { }
    internal partial struct DeviceTagSlot { }
    internal partial struct DeviceTagTree
    {
        internal partial struct _Node { }
    }
    internal partial struct DeviceTagTreeBase { }
    internal partial struct DivisionOperand { }
    internal partial struct ElementAllocator { }
    internal partial struct ElementContainer { }
    internal partial struct ElementPointer { }
    internal partial struct ElementSink { }
    internal partial struct FacetHolder { }
    internal partial struct FacetHolderBase { }
    internal partial struct FlagArray { }
    internal partial struct FpSource { }
    internal partial struct FpSourceValue { }
    internal partial struct HandleBase { }
    internal partial struct HandleRef { }
    internal partial struct HashKeyNode
    {
        internal partial struct _Node { }
    }
    internal partial struct HashList { }
    internal partial struct Holder { }
    internal partial struct IdentityHolder { }
    internal partial struct IntArray { }
    internal partial struct IntVectorAllocator { }
    internal partial struct IteratorRef { }
    internal partial struct IteratorTagHolder { }
    internal partial struct IteratorTagNarrow { }
    internal partial struct IteratorTagWide { }
    internal partial struct KeyCompare { }
    internal partial struct KeyComparer { }
    internal partial struct KeyIteratorTag { }
    internal partial struct KeyPairBase { }
    internal partial struct KeyValueBase { }
    internal partial struct KeyedMapBase { }
    internal partial struct KeyedMapList { }
    internal partial struct KeyedMapValue { }
    internal partial struct KeyedPair { }
    internal partial struct LeafHolder { }
    internal partial struct LeafHolderBase { }
    internal partial struct ListBase
    {
        internal partial struct _Node { }
    }
    internal partial struct ListCore { }
    internal partial struct ListCoreAlt { }
    internal partial struct ListHeadHolder { }
    internal partial struct ListHost { }
    internal partial struct ListIterator { }
    internal partial struct ListIterator2 { }
    internal partial struct ListIteratorBase { }
    internal partial struct ListNodeHead { }
    internal partial struct ListTree
    {
        internal partial struct _Node { }
    }
    internal partial struct ListValue { }
    internal partial struct MemoryBlock { }
    internal partial struct MultiMapRange { }
    internal partial struct MultiMapRangeBase { }
    internal partial struct NarrowAllocatorHolder { }
    internal partial struct NarrowIteratorTag { }
    internal partial struct NarrowNodeString { }
    internal partial struct NarrowString { }
    internal partial struct NarrowStringAllocatorRef { }
    internal partial struct NarrowStringBase { }
    internal partial struct NarrowStringElement { }
    internal partial struct NarrowStringHolder { }
    internal partial struct NarrowStringRange { }
    internal partial struct NarrowTagBase { }
    internal partial struct NegateOperand { }
    internal partial struct NodeAllocator { }
    internal partial struct NodeAllocator2 { }
    internal partial struct NodeAllocatorBase { }
    internal partial struct NodeList { }
    internal partial struct NodeList2 { }
    internal partial struct NodeList3 { }
    internal partial struct NodeValue { }
    internal partial struct NotifyState { }
    internal partial struct ObjectHeaderRef { }
    internal partial struct OpIteratorBase { }
    internal partial struct OpNodeTree
    {
        internal partial struct _Node { }
    }
    internal partial struct OpResetBase { }
    internal partial struct OpTree
    {
        internal partial struct _Node { }
    }
    internal partial struct OpTreeBase { }
    internal partial struct OpTreeSizeInfo { }
    internal partial struct OpValue { }
    internal partial struct PairArgument { }
    internal partial struct PairHolder { }
    internal partial struct PairHolderBase { }
    internal partial struct PairIterator { }
    internal partial struct PairIterator2 { }
    internal partial struct PairSource { }
    internal partial struct PlaceholderType { }
    internal partial struct PolledItemAllocator { }
    internal partial struct PolledItemInsertPair { }
    internal partial struct PolledItemInsertResult { }
    internal partial struct PolledItemMapBase { }
    internal partial struct PolledItemMapRange { }
    internal partial struct PolledItemNodeTree
    {
        internal partial struct _Node { }
    }
    internal partial struct PolledItemTree { }
    internal partial struct PolledItemTreeBase { }
    internal partial struct PropertyHolder { }
    internal partial struct RangeIterator { }
    internal partial struct RangePair { }
    internal partial struct RangePairBase { }
    internal partial struct RangeSource { }
    internal partial struct RecordCursor { }
    internal partial struct RecordIterator { }
    internal partial struct RecordVector { }
    internal partial struct RuntimeComparer { }
    internal partial struct RuntimeIteratorBase { }
    internal partial struct RuntimeMap { }
    internal partial struct RuntimeMapBase { }
    internal partial struct RuntimeMapRange { }
    internal partial struct RuntimeNode
    {
        internal partial struct _Node { }
    }
    internal partial struct RuntimeNodeTree
    {
        internal partial struct _Node { }
    }
    internal partial struct RuntimeResetBase { }
    internal partial struct RuntimeSet { }
    internal partial struct RuntimeSizeInfo { }
    internal partial struct RuntimeSlot { }
    internal partial struct RuntimeTree
    {
        internal partial struct _Node { }
    }
    internal partial struct RuntimeTreeBase { }
    internal partial struct SequenceHolderBase { }
    internal partial struct SetKeyNode
    {
        internal partial struct _Node { }
    }
    internal partial struct SetResult { }
    internal partial struct StringAllocator { }
    internal partial struct StringBuffer { }
    internal partial struct StringBuilderAllocator { }
    internal partial struct StringBuilderRef { }
    internal partial struct StringMapAllocator { }
    internal partial struct StringMapBase { }
    internal partial struct StringMapCompareHolder { }
    internal partial struct StringMapContainer { }
    internal partial struct StringMapHandle { }
    internal partial struct StringMapInsertPair { }
    internal partial struct StringMapInsertResult { }
    internal partial struct StringMapIterator { }
    internal partial struct StringMapList { }
    internal partial struct StringMapNodeTree { }
    internal partial struct StringMapTree { }
    internal partial struct StringMapValue { }
    internal partial struct StringMapValuePair { }
    internal partial struct StringNodeAllocator { }
    internal partial struct StringNodeTree
    {
        internal partial struct _Node { }
    }
    internal partial struct SubscriptionTree
    {
        internal partial struct _Node { }
    }
    internal partial struct TagIteratorBase { }
    internal partial struct TagNameList { }
    internal partial struct TagResetBase { }
    internal partial struct TrackedBufferBase { }
    internal partial struct TreeAllocArg { }
    internal partial struct TreeAllocator { }
    internal partial struct TreeContainer
    {
        internal partial struct _Node { }
    }
    internal partial struct TreeCore
    {
        internal partial struct _Node { }
    }
    internal partial struct TreeCursor { }
    internal partial struct TreeHandle { }
    internal partial struct TreeHead { }
    internal partial struct TreeIterator { }
    internal partial struct TreeIterator2 { }
    internal partial struct TreeIterator3 { }
    internal partial struct TreeIterator4 { }
    internal partial struct TreeIterator5 { }
    internal partial struct TreeIteratorBase { }
    internal partial struct TreeIteratorHandle { }
    internal partial struct TreeIteratorNode { }
    internal partial struct TreeIteratorRange { }
    internal partial struct TreeKeyCompare { }
    internal partial struct TreeList { }
    internal partial struct TreeMapHolder
    {
        internal partial struct _Node { }
    }
    internal partial struct TreeNodeAllocator { }
    internal partial struct TreeNodeAllocator2 { }
    internal partial struct TreeNodeHost { }
    internal partial struct TreeNodeList
    {
        internal partial struct _Node { }
    }
    internal partial struct TreeNodeSource { }
    internal partial struct TreeResult { }
    internal partial struct TreeSentinel { }
    internal partial struct TreeValuePair { }
    internal partial struct TreeValueRef { }
    internal partial struct UintKeyedSet { }
    internal partial struct UintMap { }
    internal partial struct UnusedTag { }
    internal partial struct ValuePair { }
    internal partial struct VectorHolder { }
    internal partial struct VectorIterator { }
    internal partial struct WideBuilderBase { }
    internal partial struct WideString { }
    internal partial struct WideStringAllocator { }
    internal partial struct WideStringAllocatorRef { }
    internal partial struct WideStringBuilder { }
    internal partial struct WideStringElement { }
    internal partial struct WideStringHelper { }
    internal partial struct WideStringRange { }
    internal partial struct WideStringRebinder { }
    internal partial struct WideTagBase { }
    internal partial struct _Container_base0 { }
    internal partial struct _Container_base12 { }
    internal partial struct _Container_proxy { }
    internal partial struct _Exception_ptr { }
    internal partial struct _Iterator_base0 { }
    internal partial struct _Iterator_base12 { }
    internal partial struct _Nonscalar_ptr_iterator_tag { }
    internal partial struct _Scalar_ptr_iterator_tag { }
    internal partial struct ahj { }
    internal partial struct ahm { }
    internal partial struct ahp { }
    internal partial struct ama { }
    internal partial struct amf { }
    internal partial struct amg
    {
        internal partial struct _Node { }
    }
    internal partial struct amh { }
    internal partial struct ami { }
    internal partial struct aru { }
    internal partial struct asb { }
    internal partial struct asc { }
    internal partial struct asd { }
    internal partial struct asg { }
    internal partial struct ash { }
    internal partial struct asi { }
    internal partial struct asj { }
    internal partial struct ask { }
    internal partial struct asn { }
    internal partial struct asq { }
    internal partial struct asr { }
    internal partial struct asu { }
    internal partial struct asx { }
    internal partial struct asy { }
    internal partial struct atb
    {
        internal partial struct _Node { }
    }
    internal partial struct atc { }
    internal partial struct atd { }
    internal partial struct ate { }
    internal partial struct atf { }
    internal partial struct ath { }
    internal partial struct ati { }
    internal partial struct atj { }
    internal partial struct atk
    {
        internal partial struct _Node { }
    }
    internal partial struct atl { }
    internal partial struct atm { }
    internal partial struct atn { }
    internal partial struct atp { }
    internal partial struct atq { }
    internal partial struct bidirectional_iterator_tag { }
    internal partial struct exception { }
    internal partial struct ios_base
    {
        internal partial struct failure { }
    }
    internal partial struct locale
    {
        internal partial struct facet { }
    }
    internal partial struct mn { }
    internal partial struct nk { }
    internal partial struct nm { }
    internal partial struct nq { }
    internal partial struct nr { }
    internal partial struct ns { }
    internal partial struct nz { }
    internal partial struct oc { }
    internal partial struct of { }
    internal partial struct oq { }
    internal partial struct os
    {
        internal partial struct _Node { }
    }
    internal partial struct ou { }
    internal partial struct ov
    {
        internal partial struct _Node { }
    }
    internal partial struct ox { }
    internal partial struct oy
    {
        internal partial struct _Node { }
    }
    internal partial struct oz { }
    internal partial struct pa
    {
        internal partial struct _Node { }
    }
    internal partial struct pc { }
    internal partial struct pd
    {
        internal partial struct _Node { }
    }
    internal partial struct pg { }
    internal partial struct ph
    {
        internal partial struct _Node { }
    }
    internal partial struct pk { }
    internal partial struct pm { }
    internal partial struct pw { }
    internal partial struct qa { }
    internal partial struct qb { }
    internal partial struct runtime_error { }
    internal partial struct sb { }
    internal partial struct sc { }
    internal partial struct sd { }
    internal partial struct sf { }
    internal partial struct sg { }
    internal partial struct sq { }
    internal partial struct system_error { }
    internal partial struct sz { }
    internal partial struct ta { }
    internal partial struct tb { }
    internal partial struct tc { }
    internal partial struct td { }
    internal partial struct tk { }
    internal partial struct tl { }
    internal partial struct tn { }
    internal partial struct to { }
    internal partial struct tp { }
    internal partial struct tq { }
    internal partial struct tr { }
    namespace tr1 {
        internal partial struct SharedBuffer { }
        internal partial struct SharedBufferHandle { }
        internal partial struct _Ref_count_base { }
        internal partial struct bad_weak_ptr { }
    }
    internal partial struct ts { }
    internal partial struct tt { }
    internal partial struct ty { }
    internal partial struct ub { }
    internal partial struct uc
    {
        internal partial struct _Node { }
    }
    internal partial struct ud { }
    internal partial struct ue { }
    internal partial struct uf { }
    internal partial struct ui { }
    internal partial struct uj
    {
        internal partial struct _Node { }
    }
    internal partial struct uk { }
    internal partial struct ul { }
    internal partial struct um { }
    internal partial struct un
    {
        internal partial struct _Node { }
    }
    internal partial struct uo { }
    internal partial struct up { }
    internal partial struct uq
    {
        internal partial struct _Node { }
    }
    internal partial struct ur { }
    internal partial struct us { }
    internal partial struct ut { }
    internal partial struct uv { }
    internal partial struct uw { }
    internal partial struct uz { }
    internal partial struct va { }
    internal partial struct vb { }
    internal partial struct vc { }
    internal partial struct vd { }
    internal partial struct ve { }
    internal partial struct vf { }
    internal partial struct vg { }
    internal partial struct xw { }
    internal partial struct ya { }
    internal partial struct yb { }
    internal partial struct yc
    {
        internal partial struct _Node { }
    }
    internal partial struct yd { }
}
internal partial struct t_variant { }
internal partial struct wl { }

// Windows types the native half passes (the framework's own are not accessible here).
internal struct tagVARIANT { }
/// <summary>
/// The native half's SAFEARRAY descriptor, usually handled through pointers. It declares no fields,
/// so the managed code cannot read its dimensions, bounds or data pointer. It can only hand the
/// address on to native calls that do. An empty C# struct reports a sizeof of 1. Dereferencing or
/// copying one by value therefore moves one byte, not the native descriptor, and pointer arithmetic
/// on a tagSAFEARRAY* steps one byte at a time.
/// </summary>
internal struct tagSAFEARRAY { }
/// <summary>
/// The target type of a registry key handle: in the Windows headers an HKEY is a pointer to this
/// struct. Only the pointer value means anything. The struct itself is never dereferenced, so its
/// lack of fields costs nothing as long as code passes HKEY__* through unchanged.
/// </summary>
internal struct HKEY__ { }
/// <summary>
/// The COM interface base as the native half sees it. A pointer to it is the object's interface
/// pointer. Because no vtable is declared here, managed code cannot call QueryInterface, AddRef or
/// Release through it; lifetime of any object behind such a pointer is left to native calls.
/// </summary>
internal struct IUnknown { }
/// <summary>
/// The COM GUID type. In the Windows headers it is 16 bytes (one 32-bit, two 16-bit and eight 8-bit
/// fields), but this declaration has none of them. Managed code can pass a _GUID* to native calls,
/// but cannot compare or print the identifier. A by-value copy carries one byte, not sixteen.
/// </summary>
internal struct _GUID { }
/// <summary>
/// The Windows file time: in the Windows headers, two 32-bit halves of a count of 100-nanosecond
/// intervals since 1601-01-01 UTC. Declared empty, so the managed side can only forward its
/// address. The time values the managed code reads itself are the 64-bit fields of the shown
/// records, not this type.
/// </summary>
internal struct _FILETIME { }
/// <summary>
/// The COM variant type codes the managed code names. Their numbers follow the COM VARTYPE
/// numbering, so a variant's type word read from native memory can be compared with these members
/// directly after a cast. Only three codes are declared; any other type code a native VARIANT
/// carries casts to an unnamed value of this enum. It is not marked as a flags enum, so a combined
/// value prints as a plain number: VT_ARRAY | VT_BSTR is 0x2008 and its ToString() is "8200".
/// </summary>
internal enum VARENUM
{
    /// <summary>
    /// A BSTR: a pointer to a length-prefixed, null-terminated UTF-16 string whose 32-bit byte
    /// count sits just before the first character. The _bstr_t record earlier in the document wraps
    /// such a string with a reference count.
    /// </summary>
    VT_BSTR = 8,
    /// <summary>
    /// A VARIANT_BOOL: a 16-bit value where true is -1 (0xFFFF) and false is 0. A test for nonzero
    /// reads both conventions. Code that writes the value must write -1 for true to match the
    /// standard.
    /// </summary>
    VT_BOOL = 11,
    /// <summary>
    /// A flag bit, not a type of its own: it is ORed with an element type to mark a SAFEARRAY of
    /// that type. For example, 0x2000 | 8 = 0x2008 is an array of BSTRs. Test for an array with (vt
    /// &amp; VT_ARRAY) != 0, and recover the element type by clearing the bit: 0x2008 &amp; ~0x2000
    /// = 8, VT_BSTR. Comparing vt == VT_BSTR is false for such an array, so a check written that
    /// way misses array variants.
    /// </summary>
    VT_ARRAY = 0x2000,
}
