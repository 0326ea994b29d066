/*
 * Declares the native surface of a mixed managed and unmanaged module: a few static fields pinned
 * at fixed addresses and a long list of extern entry points that have no managed bodies. Each call
 * leaves managed code, either through P/Invoke where DllImport is present or through the native
 * body bound to the method where only MethodImplOptions.Unmanaged is set. The imports include
 * Win32 and OLE calls, C runtime string, memory and number-conversion routines, C++ exception
 * helpers, and many routines that pass handles as 16-bit shorts and text as pointers to 8-bit
 * characters. The declarations fix no call order themselves.
 */
using CrtImplementationDetails;
using System;
using std;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps this field at one address for its whole lifetime, so a pointer
    /// taken to it stays valid across garbage collections. Like every static int, it reads 0 until
    /// some code assigns it.
    /// </summary>
    [FixedAddressValueType]
    internal static int ChunkCount;

    /// <summary>
    /// As a value-type static with no initializer, it starts as default(Progress.State) and stays
    /// there until assigned.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State ReadState;

    /// <summary>
    /// A static bool, so it is false until set. Its fixed address lets code outside the managed
    /// heap read or write the same flag through a pointer.
    /// </summary>
    [FixedAddressValueType]
    internal static bool IsInitialized;

    /// <summary>
    /// This field has the same type as ReadState, CloseState and FlushState, but each is a separate
    /// static, so assigning one leaves the other three unchanged.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State WriteState;

    /// <summary>
    /// A signed 32-bit count: adding 1 to int.MaxValue (2147483647) wraps to int.MinValue in the
    /// default unchecked context rather than throwing.
    /// </summary>
    [FixedAddressValueType]
    internal static int RetryCount;

    [FixedAddressValueType]
    internal static Progress.State CloseState;

    [FixedAddressValueType]
    internal static Progress.State FlushState;

    /// <summary>
    /// Unsigned, so it can never hold a negative value: subtracting 1 from 0 in unchecked code
    /// gives 4294967295 rather than -1.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Points at a slot that holds a managed-convention function pointer taking nothing and
    /// returning nothing. Reading *field yields a delegate*&lt;void&gt; that can be invoked
    /// directly. The field starts null, so dereferencing it before assignment faults.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Has the same element type as the begin pointer. Subtracting one such pointer from the other
    /// gives a distance in slots, not bytes: with 4-byte pointers, two addresses 16 bytes apart are
    /// 4 slots apart.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// An untyped pointer: it must be cast to a concrete pointer type before it can be
    /// dereferenced, and it is null until assigned.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* SavedPointer;

    [FixedAddressValueType]
    internal static int SavedCount;

    /// <summary>
    /// This is the Win32 call that reverses EncodePointer for the current process, and a value
    /// decodes correctly only in the process that encoded it. The ReliabilityContract declares that
    /// the call succeeds without corrupting state, which allows it to be called inside a
    /// constrained execution region.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public extern unsafe static void* DecodePointer(void* Ptr);

    /// <summary>
    /// Imported by name from MSVCR100.dll with the Cdecl convention, so the caller clears the stack
    /// after the call. It takes no arguments and returns a raw pointer value.
    /// </summary>
    [DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_encoded_null")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public extern unsafe static void* _encoded_null();

    /// <summary>
    /// This is the Win32 call that scrambles a pointer with a per-process value, so a stored result
    /// is meaningless until it is passed back through DecodePointer. SuppressUnmanagedCodeSecurity
    /// skips the permission stack walk that would otherwise run at each call.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public extern unsafe static void* EncodePointer(void* Ptr);

    /// <summary>
    /// ThisCall passes the first argument as the native this pointer, so p0 is the object the
    /// native code acts on and p1 is the ordinary argument. SetLastError makes the marshaler save
    /// the thread's last error code for Marshal.GetLastWin32Error right after the call.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static CiPoint* CombinePoints(CiPoint* p0, CiPoint* p1);

    /// <summary>
    /// Both CiDimension operands travel by pointer, so neither struct is copied at the call. The
    /// returned pointer is whatever the native code hands back, and the declaration says nothing
    /// about who owns it.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static CiDimension* CombineDimensions(CiDimension* p0, CiDimension* p1);

    /// <summary>
    /// Takes a single CiRect pointer, which ThisCall turns into the native this pointer with no
    /// further arguments.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static CiRect* NormalizeRect(CiRect* p0);

    /// <summary>
    /// Returns a CiRect pointer rather than a value, so before writing through it or keeping it, a
    /// caller must know whether it refers to p0, p1 or separate storage.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static CiRect* UnionRect(CiRect* p0, CiRect* p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static CiRect* IntersectRect(CiRect* p0, CiRect* p1);

    /// <summary>
    /// StdCall means the callee pops its own arguments. Because p1 is a pointer to a pointer, the
    /// callee can write a new pointer back into a variable the caller owns.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern unsafe static void* _SList_GetNext(SLIST* p0, void** p1);

    /// <summary>
    /// There is no DllImport here: MethodImplOptions.Unmanaged marks the body as native code bound
    /// to this method, and PreserveSig keeps the signature exactly as declared, with no HRESULT
    /// rewriting.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void UsrLoginSync();

    /// <summary>
    /// The @ prefix lets the C# keyword new serve as a method name. The size is a uint, so one
    /// request can ask for at most 4294967295 bytes, and a negative int cast to uint, such as -1,
    /// becomes that maximum.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* @new(uint p0);

    /// <summary>
    /// Returns a byte, not a bool, and the declaration does not limit it to 0 and 1. A caller using
    /// it as a condition should therefore compare with 0, not with 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte IsSysAborting();

    /// <summary>
    /// Win32 LocalFree returns null on success and the same handle on failure. SetLastError keeps
    /// the failure code for Marshal.GetLastWin32Error, and the handle must not be used after a
    /// successful call.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* LocalFree(void* p0);

    /// <summary>
    /// The sbyte* parameter takes a pointer to 8-bit characters. A managed string must first be
    /// converted, for example with Marshal.StringToHGlobalAnsi, and the caller must keep that
    /// buffer alive for the call and free it afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short QueCreate(sbyte* p0, short p1);

    /// <summary>
    /// This is one of the C++ runtime exception helpers declared here, alongside
    /// __CxxDetectRethrow, __CxxRegisterExceptionObject, __CxxUnregisterExceptionObject and
    /// __CxxExceptionFilter. All use Cdecl, so the caller removes arguments from the stack.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int __CxxQueryExceptionSize();

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int __CxxDetectRethrow(void* p0);

    /// <summary>
    /// This is the bounded CRT copy: p1 is the destination size in chars and p3 the most chars to
    /// copy. It returns 0 on success, or an errno value with the destination emptied on failure.
    /// Copying "hello" with p3 = 5 into a 4-char buffer fails, because the 5 chars plus a
    /// terminator need 6.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int strncpy_s(sbyte* p0, uint p1, sbyte* p2, uint p3);

    /// <summary>
    /// HandleRestartMsgClient, TranDefProc and TranWrite share the shape short, short, void*, int,
    /// void*, so one set of arguments fits all three. The void* parameters carry no type, so the
    /// compiler checks nothing about what they point to.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte HandleRestartMsgClient(short p0, short p1, void* p2, int p3, void* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte IsThisAlarmInstance();

    /// <summary>
    /// Takes the enum by value and returns a native char pointer, which Marshal.PtrToStringAnsi can
    /// read into a managed string. The declaration carries no ownership transfer, so freeing the
    /// returned pointer is not implied.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ClusterServiceTypeToComponentString(ClusterServiceType p0);

    /// <summary>
    /// Returns an SLIST pointer. SList_Destroy, SList_AddHead and _SList_GetNext are the other
    /// routines declared here that take SLIST*.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static SLIST* SList_Create();

    /// <summary>
    /// The short result fits straight into the short handle parameters of the other Cluster
    /// routines, such as ClusterNext, with no conversion. Its range is -32768 to 32767.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ClusterFind(sbyte* p0);

    /// <summary>
    /// The result has the same type as the first parameter of ClusterNextActiveOfType, so a first
    /// call here can feed a chain of next calls for the same ClusterServiceType.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterFirstActiveOfType(ClusterServiceType p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterNextActiveOfType(short p0, ClusterServiceType p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void ClusterLoadConfig(ClusterServiceType p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterGetClientTranHnd(short p0, ClusterServiceType p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void UsrErrTrap(short p0, short p1);

    /// <summary>
    /// This C++ runtime entry raises a C++ exception: p0 is the thrown object and p1 is the throw
    /// information describing its type. Control does not return normally from the call. StdCall
    /// means the callee cleans the stack.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ServiceGetThisServiceCluster();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ClientGetSecurePassword(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short CodeBlock();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int ClientSendGetHashKeyRequest(short p0, short p1, short p2);

    /// <summary>
    /// The three ints are positional and all of one type, so swapping two of them still compiles.
    /// GetEnvShortRange and GetEnvShortRangeDef have the same shape with shorts.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int GetEnvLongRange(sbyte* p0, sbyte* p1, int p2, int p3, int p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void TranDefProc(short p0, short p1, void* p2, int p3, void* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* TranGetActiveServerName(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void QueWrite(short p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void ReleaseGfxObject(CiGfxObject* p0);

    /// <summary>
    /// A case-insensitive compare of two null-terminated strings that returns negative, zero or
    /// positive as p0 sorts before, equal to or after p1. For example, "ABC" against "abc" gives 0.
    /// _stricmp, declared below, has the same contract.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int stricmp(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ClusterGetServerName(short p0, ClusterServiceType p1, byte p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* RunFind(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* ClusterGetClientInstData(short p0, ClusterServiceType p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterHndFromClientTranHnd(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* GetEnvStrAlloc(sbyte* p0, sbyte* p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ClusterGetName(short p0);

    /// <summary>
    /// The callee can write back through the sbyte** and short* parameters, so the caller passes
    /// the address of a local, such as &amp;name and &amp;handle, not the value.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ClusterParseNameAndTagActive(ClusterServiceType p0, byte p1, sbyte* p2, sbyte* p3, sbyte** p4, short* p5);

    /// <summary>
    /// This COM support routine takes an HRESULT and raises it as a _com_error C++ exception, so
    /// control does not come back to the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _com_issue_error(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ClientSetDBLoginHash(short p0, LoginHash* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short GetEnvShortRange(sbyte* p0, sbyte* p1, short p2, short p3, short p4);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void __CxxUnregisterExceptionObject(void* p0, int p1);

    /// <summary>
    /// Unlike new, delete is not a C# keyword, so this name needs no @ prefix.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void delete(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte ClusterClientIsActive(short p0);

    /// <summary>
    /// Returns the calling thread's locale identifier as a 32-bit LCID. Reading it before calling
    /// SetThreadLocale lets a caller restore the previous locale afterwards.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint GetThreadLocale();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short GrpNext(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* _StrAlloc(sbyte* p0, sbyte* p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterDeriveHndForCiCode();

    /// <summary>
    /// Changes the locale of the calling thread only and returns nonzero on success. Because
    /// SetLastError is set, a failure code can be read from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int SetThreadLocale(uint p0);

    /// <summary>
    /// Like IsSysAborting, this returns a byte rather than a bool, so a caller's test must be
    /// against 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte TranWrite(short p0, short p1, void* p2, int p3, void* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterNext(short p0);

    /// <summary>
    /// Copies src and its terminator into a buffer of p1 chars and returns 0, or an errno code on
    /// failure. A 10-char source needs p1 of at least 11.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    /// <summary>
    /// Frees a GDI object, such as a region from CreateRectRgn. It returns nonzero on success and 0
    /// if the handle is invalid or is still selected into a device context.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int DeleteObject(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void ReleaseMetafile(CiGfxMetafile* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short GetEnvShortRangeDef(sbyte* p0, sbyte* p1, short p2, short p3, short p4);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void FreeBuffer(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short CodeReady(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short TranGetCluster(short p0);

    /// <summary>
    /// Fills p2 bytes at p0 with the low byte of p1 and returns p0. For example, memset(buf, 0x141,
    /// 4) writes four 0x41 bytes, because only the low 8 bits of p1 are used.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* memset(void* p0, int p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static QUETBL* GetQueBase();

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* strRscLoad(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short TranSetTranPeerHandle(short p0, short p1);

    /// <summary>
    /// Copies at most p2 chars and pads with zeros when the source is shorter. It adds no
    /// terminator when the source has p2 or more chars: copying "abcdef" with p2 = 4 leaves "abcd"
    /// unterminated.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* strncpy(sbyte* p0, sbyte* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void QueClose(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int ConvertSecureStringToString(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// The result goes into p0, which must already be a valid region, built from p1 and p2 under
    /// mode p3. The destination may also be one of the sources. The call returns the resulting
    /// region's type, or 0 on error.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int CombineRgn(RegionHandle* p0, RegionHandle* p1, RegionHandle* p2, int p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte IsMultiProcess();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short GetEnvShort(sbyte* p0, sbyte* p1, short p2);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void SList_Destroy(SLIST* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte TranDropConnection(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte IsSysExiting();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte* ClientGetModifiedArea();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short GrpFirst(short p0);

    /// <summary>
    /// The default and the result are bytes, and C# has no implicit conversion from bool to byte,
    /// so a bool default must be converted explicitly, for example with flag ? (byte)1 : (byte)0.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte GetEnvBoolean(sbyte* p0, sbyte* p1, byte p2);

    /// <summary>
    /// Converts UTF-16 text to code page p0. p3 = -1 reads the source up to its terminator and
    /// counts the terminator too. p5 = 0 makes the call return the needed byte count without
    /// writing anything, so a caller can size the buffer first and then convert. For UTF-8, p6 and
    /// p7 must both be null.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    /// <summary>
    /// Sets the VARIANT to VT_EMPTY without freeing anything it held. It therefore belongs on fresh
    /// storage, not on a VARIANT already holding a string or an object.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void VariantInit(tagVARIANT* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ClusterGetActive(ClusterServiceType p0, sbyte* p1, short* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void _MemFree(void* p0, sbyte* p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte ClientIsWindowsUser(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ClientGetUserNameForAlarmClient(short p0);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int __CxxRegisterExceptionObject(void* p0, void* p1);

    /// <summary>
    /// Returns milliseconds since system start as a uint that wraps to 0 after about 49.7 days.
    /// Subtracting two readings as uint still gives the right elapsed time across one wrap: 5 -
    /// 4294967290 is 11.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint GetTickCount();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void KerSleepEx(uint p0);

    /// <summary>
    /// Clears p0 before copying p1 into it, so p0 must already be initialized, for example by
    /// VariantInit. It returns an HRESULT, which is 0 on success.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    /// <summary>
    /// Copies up to the source terminator with no size argument, so the destination must hold
    /// strlen(src) + 1 bytes. It returns p0.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* strcpy(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* QueDelete(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short TranState(short p0);

    /// <summary>
    /// Returns a uint, the same type as the result of GetThreadLocale and the argument of
    /// SetThreadLocale, so the value can be passed on without conversion.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint LanguageGetDefaultLocaleID();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* QueRead(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int GetEnvLong(sbyte* p0, sbyte* p1, int p2);

    /// <summary>
    /// Writes p0 in radix p2 into p1 and returns p1. For example, itoa(255, buf, 16) gives "ff". In
    /// radix 2 an int can need 32 digits plus the terminator, so 33 bytes.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* itoa(int p0, sbyte* p1, int p2);

    /// <summary>
    /// Counts the bytes before the first zero, not including the terminator: "abc" gives 3 and
    /// needs a 4-byte buffer.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static uint strlen(sbyte* p0);

    /// <summary>
    /// Builds a rectangular region from left, top, right and bottom. The right and bottom edges are
    /// excluded, so (0, 0, 10, 10) covers pixels 0 to 9 in each direction. The handle must be
    /// released with DeleteObject.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static RegionHandle* CreateRectRgn(int p0, int p1, int p2, int p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte CodeResult(short p0, byte p1, void* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* LanguageLocaleIDToName(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClearLoginHash(short p0, short p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* SList_AddHead(SLIST* p0, void* p1);

    /// <summary>
    /// Adds 1 to the int at p0 as one atomic step and returns the new value. Two threads starting
    /// from 5 therefore get 6 and 7, never both 6. The target must keep its address during the
    /// call, as a FixedAddressValueType field does.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int InterlockedIncrement(int* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* _MemAlloc(int p0, short p1, sbyte* p2, int p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void RestartMsgInitClient(ClusterServiceType p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterFirst();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint GetLicenceSupport(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void ClusterCloseClientPlatformTran(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void KerKill(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short TranGetPeerVersion(short p0);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void __ExceptionPtrCopy(void* p0, void* p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void ReportError(sbyte* p0);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void ReportWarning(sbyte* p0);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static exception* AssignException(exception* p0, exception* p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static exception* ConstructExceptionFromMessage(exception* p0, sbyte** p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void DestroyException(exception* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void ClusterCloseClient(ClusterServiceType p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short GetDBCredential(sbyte* p0, short p1, sbyte* p2, int p3);

    /// <summary>
    /// The length limit is a short, so no value above 32767 can be passed.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short StrLengthCopy(sbyte* p0, sbyte* p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtOpen(sbyte* p0, sbyte* p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void KeyboardInputManagerAllowCursor(short p0, short p1, byte p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short _TblAllocHnd(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int UsrQueLength(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte ObjectDataManagerCanvasUnlock(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short UsrKeySetCursor(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* rdbFirstRec(short p0);

    /// <summary>
    /// The first argument is byte*, unlike the sbyte* text parameters elsewhere, so a caller
    /// holding an sbyte* must cast it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void CodeExecEx(byte* p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static CODETBL* CodeHndToPtr(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void LexFree(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short LexCreate(sbyte* p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte ObjectDataManagerCanvasLock(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short UsrQueOpen(sbyte* p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* SymSearch(short p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void QueInsert(short p0, void* p1, void* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* StackGet(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short CodeCurrHnd();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void StackPut(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void FmtClose(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint ItchBufSize();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short UsrQueWrite(short p0, int p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int rdbNoRec(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short rdbOpen(sbyte* p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short UsrCallEvent(short p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ObjectDataManagerDspText(void* p0, short p1, sbyte* p2, short p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void TblDestroy(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte FmtValid(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short rdbSizeCheck(short p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* PageHndToObjectDataManager(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short TranGetHndToOnlineOutProcComponent(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short DspPaneHndToPageHnd(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* rdbNextRec(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short UsrQueClose(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void SymClose(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void DebugHwError(CODETBL* p0, short p1, short p2, sbyte* p3, sbyte* p4, sbyte* p5);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ScanClientUnitNameFromId(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte LexMatch(short p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int KerTimeCount();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* _MemAllocAbort(int p0, short p1, sbyte* p2, sbyte* p3, int p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static TABLE* TblGetTable();

    /// <summary>
    /// Compares at most p2 chars and stops early at a terminator. For example, strncmp("abcX",
    /// "abcY", 3) returns 0, because the differing fourth char is never reached.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int strncmp(sbyte* p0, sbyte* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short SymInsert(short p0, void* p1, void* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short LexNext(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void FmtToStr(short p0, sbyte* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* DevName(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void rdbClose(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _TblFreeHnd(short p0, short p1);

    /// <summary>
    /// Copies p2 bytes and returns p0. The two regions must not overlap; memmove, declared below,
    /// is the routine that handles overlap.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* memcpy(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short UsrKeyGetCursor();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte IsThisMultiProcessSpawnedInstance();

    /// <summary>
    /// Appends p1 after the terminator of p0 and returns p0. p0 needs room for strlen(p0) +
    /// strlen(p1) + 1 bytes.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* strcat(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short rdbGetError();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short UsrFontIndex(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void TagRefCleanupRDB(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* CodeCreateCallArg(sbyte* p0, sbyte* p1, short* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short rdbSizeRecord(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte FmtIsValidFmtString(sbyte* p0, short* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void rdbGetCompileTimeAsString(short p0, sbyte* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte CodeFunctionExist(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void GrpSetBitArray(short p0, byte* p1, short p2, byte p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte GrpValid(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short CodePublicLibNameToHnd(sbyte* p0);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* _itoa(int p0, sbyte* p1, int p2);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void ReleaseLocaleFacet(locale.facet* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short MCDataBrowseGetField(int p0, sbyte* p1, sbyte* p2, short p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte ClientGetViewOnly();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClusterGetCount();

    /// <summary>
    /// Returns the id of the current process, which stays the same for the life of that process.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint GetCurrentProcessId();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ClusterGet(ClusterServiceType p0, sbyte* p1, short* p2);

    /// <summary>
    /// Returns the id of the calling thread. Ids are reused after a thread ends, so an id alone
    /// does not identify one thread across time.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint GetCurrentThreadId();

    /// <summary>
    /// Releases the resources of a critical section that no thread owns. The structure must be
    /// initialized again before any further use.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    /// <summary>
    /// Parses a leading decimal number and returns 0.0 when there is none, so "abc" and "0" cannot
    /// be told apart from the result alone. The decimal point it accepts follows the current C
    /// locale.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static double atof(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short ClusterParseNameAndTag(byte p0, sbyte* p1, sbyte* p2, sbyte** p3, short* p4);

    /// <summary>
    /// Returns the byte length of a BSTR, not counting the terminator, and returns 0 for a null
    /// BSTR.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static uint SysStringByteLen(char* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short SPCAlarms(sbyte* p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint KerRawTime();

    /// <summary>
    /// Returns 0 on success. When p3 exceeds p1, it fails with a nonzero code and zeroes the
    /// destination: copying 20 bytes into a 16-byte buffer writes none of the source.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int memcpy_s(void* p0, uint p1, void* p2, uint p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte RedirectCurrentCicodeCall(ClusterServiceType p0, sbyte* p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short GetUserInst();

    /// <summary>
    /// Splits p0 in place by overwriting each delimiter with a zero. Pass p0 on the first call and
    /// null on later calls to continue, because the position is kept in per-thread runtime state.
    /// For example, "a,b" with "," gives "a", then "b", then null.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* strtok(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short DspCursorWhere(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void UsrErrTrapByHandle(short p0, short p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* StrFromNumFmt(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short MCDataBrowseOp(int p0, short p1, int p2);

    /// <summary>
    /// Parses an integer in radix p2, where 0 makes it read a 0x or 0 prefix, and stores the first
    /// unparsed char in *p1. Out-of-range input clamps to int.MaxValue or int.MinValue. For
    /// example, strtol("12ab", &amp;end, 10) returns 12 with end at 'a'.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int strtol(sbyte* p0, sbyte** p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* UsrBrowseGetField(int p0, sbyte* p1);

    /// <summary>
    /// Returns the int at the start of the text, stopping at the first non-digit, so "42px" gives
    /// 42. Text with no leading digits gives 0.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int atoi(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* CodeExecStrEx(byte* p0, short p1);

    /// <summary>
    /// Allocates a BSTR of exactly p1 bytes plus a terminator and copies p1 bytes from p0 with no
    /// character conversion. With p0 null, the contents are left uninitialized. It returns null
    /// when memory runs out, and the result is freed with SysFreeString.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static char* SysAllocStringByteLen(sbyte* p0, uint p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static uint multiLanguageGetForeignCodePage();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short GetEffectiveIOClusterAndTag(sbyte* p0, sbyte* p1, sbyte** p2, sbyte** p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static PageTable* PageHndToPtr(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* AllocateBuffer(uint p0);

    /// <summary>
    /// Copies p2 bytes correctly even when the regions overlap, such as shifting a buffer left by
    /// one byte in place. It returns p0.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* memmove(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte StrIsDigit(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static byte ClusterHasService(short p0, ClusterServiceType p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int _stricmp(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtFieldHnd(short p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* FmtFieldName(short p0, short p1);

    /// <summary>
    /// The value parameter is an int, the same as for itoa; _i64toa, declared below, is the form
    /// that takes 64-bit values.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* ltoa(int p0, sbyte* p1, int p2);

    /// <summary>
    /// SymNext, SymFirst and SymKey all take a SYMFIND*, so one caller-owned SYMFIND can be handed
    /// to each of them in turn.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* SymNext(short p0, SYMFIND* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short FmtFieldWidth(short p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* LangDBLocalText(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static uint GetEnvStrBuf(sbyte* p0, sbyte* p1, sbyte* p2, uint p3, sbyte* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* LangDBNativeText(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short DevOutGrp(short p0, short p1, void* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte SymDelete(short p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtSymToFmt(short p0, short p1, void* p2);

    /// <summary>
    /// Takes a 64-bit long. In radix 2 a value can need 64 digits plus the terminator, so the
    /// buffer must hold 65 bytes.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* _i64toa(long p0, sbyte* p1, int p2);

    /// <summary>
    /// The bounded form of ltoa: p2 is the buffer size, and the call returns 0 or an errno code
    /// instead of writing past the end. 33 bytes is enough for any radix.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int _ltoa_s(int p0, sbyte* p1, uint p2, int p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* SymFirst(short p0, SYMFIND* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtUShortToStr(ushort p0, sbyte* p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtSymGetField(short p0, short p1, void* p2, sbyte* p3, sbyte* p4);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short DevNameToHndGrp(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* UsrTimeToFmtStr(int p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* UsrTimeToStr(int p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtIntToStr(int p0, sbyte* p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* FmtFieldDataHnd(short p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* UserInfo(short p0, short p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtStrToStr(sbyte* p0, sbyte* p1, short p2);

    /// <summary>
    /// The value parameter is a float, so a double must be narrowed first and keeps only about 7
    /// significant digits: 123456789.0 becomes 123456792.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtFloatToStr(float p0, sbyte* p1, short p2, byte p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short FmtShortToStr(short p0, sbyte* p1, short p2);

    /// <summary>
    /// AssignString, CopyString and DestroyString take a CiString by pointer, so the object must
    /// stay at a stable address, such as unmanaged memory or a fixed local, for the whole call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static CiString* AssignString(CiString* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static CiString* CopyString(CiString* p0, CiString* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void DestroyString(CiString* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void QueZap(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* SymKey(SYMFIND* p0);

    /// <summary>
    /// A case-sensitive, byte-wise compare: "a" sorts after "B" because 0x61 is greater than 0x42,
    /// while stricmp puts "a" before "B".
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int strcmp(sbyte* p0, sbyte* p1);

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int atol(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short ClientGetUser();

    /// <summary>
    /// Case-insensitive like stricmp, but compares at most p2 chars, so "abcX" and "ABCY" with p2 =
    /// 3 give 0.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int strnicmp(sbyte* p0, sbyte* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* UsrGrpToStrLength(short p0, sbyte* p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short FontHndToDspHnd(short p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short PageDisplay(short p0, sbyte* p1, short p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int AlarmSumNext(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static sbyte* AlarmSumGet(int p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short EventCommit(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short AlarmSumType(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short MCDataBrowseOpen(DATA_BROWSE_OPEN* p0, sbyte* p1, byte p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int AlarmSumPrev(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int AlarmSumFind(int p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int AlarmSumSplit(int p0, int p1, uint p2, byte p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int AlarmSumFindExact(int p0, int p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static short AlarmSumSet(int p0, sbyte* p1, sbyte* p2, byte p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static short AlarmSumDelete(int p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int AlarmSumAppend(sbyte* p0, uint p1, uint p2, byte p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* _getFiberPtrId();

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _amsg_exit(int p0);

    /// <summary>
    /// Sets the stack cookie used by /GS buffer checks. It has to run before any checked function
    /// returns; otherwise that function compares the cookie against a value different from the one
    /// it saved on entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void __security_init_cookie();

    /// <summary>
    /// Suspends the calling thread for at least p0 milliseconds. A value of 0 gives up the rest of
    /// the time slice to another ready thread, and 0xFFFFFFFF (INFINITE) never returns.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void Sleep(uint p0);

    /// <summary>
    /// Runs the C runtime's exit-time cleanup, such as atexit handlers and stream flushing, then
    /// returns to the caller instead of ending the process.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _cexit();

    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// C++ terminate calls the current terminate handler, which by default aborts the process, and
    /// it never returns to the caller.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void terminate();

    /// <summary>
    /// The single pointer is the only argument, and ThisCall hands it to the native code as its
    /// this pointer.
    /// </summary>
    [DllImport(NativeLibrary, SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void DestroyContainerBase(_Container_base0* p0);
}
