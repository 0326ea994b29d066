/*
 * Provides low-level helpers for a client session. Fixed-offset accessors and copiers handle
 * native colour, range, privilege and log-device records, BSTR and VARIANT copies use reference
 * counts or the COM copy, and GCHandle slots let native structures hold a KernelTaskQueue, an
 * ITask or a task-name dictionary. Alarm entry points pass user, credential and cluster changes to
 * LegacyAdaptor.Instance; the configuration and credential paths build a task that does nothing
 * until Enqueue is called on it. The rest walks, searches, rotates and frees native tree and list
 * nodes whose links sit at offsets 0, 4 and 8, and a nonzero byte at node offset 21 ends each tree
 * walk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Torleren.PelnoVik.Kernel;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;

internal static partial class Module1
{
  /// <summary>
  /// Delegates the copy to __ExceptionPtrCopy and returns self so calls can be chained.
  /// </summary>
  internal static unsafe std._Exception_ptr* CopyExceptionPtr(std._Exception_ptr* self, std._Exception_ptr* other)
  {
    __ExceptionPtrCopy((void*) self, (void*) other);
    return self;
  }

  /// <summary>
  /// Allocates nothing and ignores size; the caller's storage at where is handed straight back.
  /// </summary>
  internal static unsafe void* PlacementNew(uint size, void* where) => where;

  internal static unsafe void delete(void* pointer, void* where)
  {
  }

  internal static unsafe void DestroyIteratorBase(std._Iterator_base0* self, void* where)
  {
  }

  /// <summary>
  /// The pointer slots at offsets 0 and 4 are zeroed first so self starts unbound before cjt copies
  /// right into it.
  /// </summary>
  internal static unsafe std._Iterator_base12* CopyIterator(std._Iterator_base12* self, std._Iterator_base12* right)
  {
    *(void**) self = null;
    *(void**) ((byte*) self + 4) = null;
    cjt(self, right);
    return self;
  }

  internal static unsafe void BindIteratorToContainer(std._Iterator_base12* self, std._Container_base12* parent)
  {
    // A null parent leaves self untouched; otherwise the container's first pointer is copied into
    // self's first slot.
    if (parent != null)
    {
      std._Container_proxy* proxy = *(std._Container_proxy**) parent;
      *(std._Container_proxy**) self = proxy;
    }
  }

  internal static unsafe std.bl* CopyFrom(std.bl* self, std.bl* other)
  {
    return self;
  }

  /// <summary>
  /// Only negative values count as failure, so 0 and any positive status pass through silently,
  /// while any negative value goes to _com_issue_error.
  /// </summary>
  internal static void ThrowIfFailed(int hr)
  {
    if (hr < 0)
      _com_issue_error(hr);
  }

  /// <summary>
  /// Both wrappers end up sharing one Data_t block, and the count is raised so that each of them
  /// holds a reference.
  /// </summary>
  internal static unsafe _bstr_t* AssignBstr(_bstr_t* self, _bstr_t* other)
  {
    *(_bstr_t.Data_t**) self = *(_bstr_t.Data_t**) other;
    AddRefBstr(self);
    return self;
  }

  internal static unsafe void AddRefBstr(_bstr_t* self)
  {
    // An empty wrapper has a null data pointer, and in that case there is no count to raise.
    _bstr_t.Data_t* data = *(_bstr_t.Data_t**) self;
    if (data != null)
      IncrementRefCount(data);
  }

  internal static unsafe uint IncrementRefCount(_bstr_t.Data_t* data)
  {
    // The count is the int at offset 8 of the data block; the interlocked increment keeps
    // concurrent AddRef calls from losing an update.
    InterlockedIncrement((int*) ((byte*) data + 8));
    return (uint) *(int*) ((byte*) data + 8);
  }

  internal static unsafe _variant_t* CopyVariant(_variant_t* self, _variant_t* source)
  {
    // VariantCopy clears its destination before copying, so the destination must first be made a
    // valid empty VARIANT; a failed copy throws through ThrowIfFailed.
    VariantInit((tagVARIANT*) self);
    ThrowIfFailed(VariantCopy((tagVARIANT*) self, (tagVARIANT*) source));
    return self;
  }

  internal static unsafe void* SList_GetHeadPosition(SLIST* pList)
  {
    // Returns whatever pointer is stored in the list's first slot.
    return *(void**) pList;
  }

  internal static unsafe CiColour* ResetColour(CiColour* colour)
  {
    *(int*) colour = 0;
    return colour;
  }

  internal static unsafe CiHsv* CopyHsv(CiHsv* self, CiHsv* colour)
  {
    // The record is read as three shorts at offsets 0, 2 and 4 (hue, saturation, value), and each
    // one goes through its own setter.
    SetHsvHue(self, *(short*) colour);
    SetHsvSaturation(self, *(short*) ((byte*) colour + 2));
    SetHsvValue(self, *(short*) ((byte*) colour + 4));
    return self;
  }

  internal static unsafe void SetHsvHue(CiHsv* self, short value)
  {
    *(short*) self = value;
  }

  internal static unsafe void SetHsvSaturation(CiHsv* self, short value)
  {
    *(short*) ((byte*) self + 2) = value;
  }

  internal static unsafe void SetHsvValue(CiHsv* self, short value)
  {
    *(short*) ((byte*) self + 4) = value;
  }

  internal static unsafe CiHls* CopyHls(CiHls* self, CiHls* colour)
  {
    // Same layout as CopyHsv, except that offset 2 holds lightness and offset 4 holds saturation.
    SetHlsHue(self, *(short*) colour);
    SetHlsLightness(self, *(short*) ((byte*) colour + 2));
    SetHlsSaturation(self, *(short*) ((byte*) colour + 4));
    return self;
  }

  internal static unsafe void SetHlsHue(CiHls* self, short value)
  {
    *(short*) self = value;
  }

  internal static unsafe void SetHlsLightness(CiHls* self, short value)
  {
    *(short*) ((byte*) self + 2) = value;
  }

  internal static unsafe void SetHlsSaturation(CiHls* self, short value)
  {
    *(short*) ((byte*) self + 4) = value;
  }

  /// <summary>
  /// Copies two doubles at offsets 0 and 8, a 16-byte record.
  /// </summary>
  internal static unsafe CiRealRange* CopyRealRange(CiRealRange* self, CiRealRange* copy)
  {
    *(double*) self = *(double*) copy;
    *(double*) ((byte*) self + 8) = *(double*) ((byte*) copy + 8);
    return self;
  }

  /// <summary>
  /// Copies two shorts at offsets 0 and 2.
  /// </summary>
  internal static unsafe CiRange* CopyRange(CiRange* self, CiRange* copy)
  {
    *(short*) self = *(short*) copy;
    *(short*) ((byte*) self + 2) = *(short*) ((byte*) copy + 2);
    return self;
  }

  internal static unsafe RegionHandle* GetRegionHandle(CiRegion* region)
  {
    // The handle pointer lives at offset 4 of the region record.
    return *(RegionHandle**) ((byte*) region + 4);
  }

  internal static unsafe CiLogDevice* CopyLogDevice(CiLogDevice* self, CiLogDevice* logDevice)
  {
    SetLogDeviceName(self, (sbyte*) logDevice);
    return self;
  }

  /// <summary>
  /// The name buffer is 16 bytes, so a name can be at most 15 characters plus its terminator; a
  /// null source leaves an empty string.
  /// </summary>
  internal static unsafe void SetLogDeviceName(CiLogDevice* self, sbyte* logDevice)
  {
    if (logDevice != null)
      strcpy_s((sbyte*) self, 16u, logDevice);
    else
      *(sbyte*) self = 0;
  }

  /// <summary>
  /// Copies two shorts at offsets 0 and 2, the same pattern as CopyRange.
  /// </summary>
  internal static unsafe CiPrivilege* CopyPrivilege(CiPrivilege* self, CiPrivilege* copy)
  {
    *(short*) self = *(short*) copy;
    *(short*) ((byte*) self + 2) = *(short*) ((byte*) copy + 2);
    return self;
  }

  internal static void UpdateAcrFromAft()
  {
    // Integer division truncates toward zero, so aft 29 gives 2 and -29 gives -2.
    acr = aft / 10;
  }

  internal static unsafe void ReleaseBrHandle(std.br* self)
  {
    cno((std.bz*) self);
  }

  /// <summary>
  /// Copies sLowFmt into the caller's buffer and returns 1; a null buffer writes nothing and
  /// returns 0.
  /// </summary>
  internal static unsafe byte getsLowFmtString(sbyte* pLowFormat)
  {
    byte result = 0;
    if (pLowFormat != null)
    {
      strcpy(pLowFormat, sLowFmt);
      result = 1;
    }
    return result;
  }

  /// <summary>
  /// Gives null when ClientGetModifiedArea has no area; otherwise turns its 256 bytes into flags,
  /// where any nonzero byte becomes true.
  /// </summary>
  internal static unsafe bool[] GetModifiedAreaFlags()
  {
    bool[] flags = null;
    byte* area = ClientGetModifiedArea();
    if (area != null)
    {
      flags = new bool[256];
      for (int index = 0; index < 256; index++)
        flags[index] = area[index] != 0;
    }
    return flags;
  }

  internal static void OnUserChanged(ITask sender)
  {
    // The callback is suppressed once SysExiting is nonzero.
    if (SysExiting == 0)
      cbUserChange();
  }

  /// <summary>
  /// The configuration is filled by cml, and the adaptor hears of the cluster change before the
  /// update is requested; the returned task is not enqueued here, so the caller must do that.
  /// </summary>
  internal static ITask UpdateAlarmClusterConfiguration()
  {
    IAlarmModelConfiguration configuration = new AlarmModelConfiguration();
    cml(configuration);
    LegacyAdaptor.Instance.OnClusterChanged();
    return ((IConfigurationServices) AlarmModel.Instance).UpdateConfiguration(configuration);
  }

  internal static void UpdateAlarmClusterConfigurationAndEnqueue()
  {
    // A null task is skipped, so nothing is enqueued when UpdateConfiguration gives none.
    ITask task = UpdateAlarmClusterConfiguration();
    if (task != null)
      task.Enqueue();
  }

  internal static void GarbageCollectAndSleep(short hTask)
  {
    // abj is copied into a local so that GarbageCollectNow can take it by ref, and the thread then
    // sleeps for adx via KerSleepEx.
    int collected = abj;
    LegacyAdaptor.Instance.GarbageCollectNow(ref collected);
    KerSleepEx((uint) adx);
  }

  /// <summary>
  /// Bit 0 of flags decides whether the storage is freed after its contents are released; flags 1
  /// frees it, flags 0 releases the contents only. Self is returned in both cases.
  /// </summary>
  internal static unsafe void* DestroyBs(std.bs* self, uint flags)
  {
    ReleaseBsContents(self);
    if ((flags & 1u) != 0u)
      delete((void*) self);
    return (void*) self;
  }

  internal static unsafe void* DestroyBt(std.bt* self, uint flags)
  {
    ReleaseBtContents(self);
    if ((flags & 1u) != 0u)
      delete((void*) self);
    return (void*) self;
  }

  internal static unsafe void* DestroyBu(std.bu* self, uint flags)
  {
    ReleaseBuContents(self);
    if ((flags & 1u) != 0u)
      delete((void*) self);
    return (void*) self;
  }

  internal static unsafe void ReleaseBsContents(std.bs* self)
  {
    coj((std.ce*) self);
  }

  internal static unsafe void ReleaseBtContents(std.bt* self)
  {
    con((std.ChainMap*) self);
  }

  internal static unsafe void ReleaseBuContents(std.bu* self)
  {
    cop((std.ChainHead*) self);
  }

  internal static void AlarmServerPropertyInit()
  {
    // Server properties are initialised only when alarms are enabled, supported, and aes is zero.
    if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && aes == 0)
      LegacyAdaptor.Instance.InitializeServerProperty();
  }

  /// <summary>
  /// Returns 0 only when the client's secure password exists, is not empty, and
  /// ConvertSecureStringToString gives nonzero for the supplied password and length; every other
  /// case returns 274.
  /// </summary>
  internal static unsafe short VerifyClientPassword(short hClient, sbyte* password, uint length)
  {
    sbyte* securePassword = ClientGetSecurePassword(hClient);
    if (securePassword != null && *securePassword != 0 && ConvertSecureStringToString(securePassword, password, length) != 0)
      return 0;
    return 274;
  }

  internal static unsafe void AlarmClientLogout(sbyte* userName)
  {
    // A disabled or unsupported alarm system, or a null or empty user name, returns without
    // contacting the adaptor.
    if (AlarmDisableFlag != 0 || nAlarmSupport == 0 || userName == null || *userName == 0)
      return;
    LegacyAdaptor.Instance.LogoutUser(new string(userName));
  }

  internal static unsafe void AlarmSetCurrentUserSession(sbyte* userName)
  {
    // Only the adaptor instance is checked for null here; the alarm flags are not consulted.
    if (LegacyAdaptor.Instance != null)
      LegacyAdaptor.Instance.SetUserSession(new string(userName));
  }

  internal static unsafe void AlarmClientUpdateTorlerenUserPassword(sbyte* userName)
  {
    SetUserCredential(userName);
  }

  internal static void AlarmClientNotifyUserAreaChanged()
  {
    if (AlarmDisableFlag == 0 && nAlarmSupport != 0 && LegacyAdaptor.Instance != null)
      LegacyAdaptor.Instance.NotifyUserAreaChanged();
  }

  internal static ITask AlarmRecInit()
  {
    // Runs once: aco is cleared and abf set to 1, so a second call returns null until aco is set
    // true again.
    if (!aco)
      return null;
    aco = false;
    abf = 1;
    return UpdateAlarmClusterConfiguration();
  }

  internal static List<int> GetGroupItems(short hGroup)
  {
    List<int> items = new List<int>();
    // Iteration runs GrpFirst then GrpNext until -1 comes back; a group whose first item is -1
    // yields an empty list.
    for (short item = GrpFirst(hGroup); item != -1; item = GrpNext(hGroup))
      items.Add(item);
    return items;
  }

  internal static unsafe short SetUserCredential(sbyte* userName)
  {
    // Returns 0 when cnf builds a credential and SetCredential returns a task, which is enqueued;
    // a null credential or a null task gives 274.
    IDBCredential credential = cnf(userName);
    if (credential != null)
    {
      ITask task = LegacyAdaptor.Instance.SetCredential(credential);
      if (task != null)
      {
        task.Enqueue();
        return 0;
      }
    }
    return 274;
  }

  internal static unsafe short SetUserCredential(sbyte* userName, short hTran)
  {
    // Same flow as the single-argument overload, but the transaction handle is passed on to cnf.
    IDBCredential credential = cnf(userName, hTran);
    if (credential != null)
    {
      ITask task = LegacyAdaptor.Instance.SetCredential(credential);
      if (task != null)
      {
        task.Enqueue();
        return 0;
      }
    }
    return 274;
  }

  /// <summary>
  /// A null user gives a guest credential, and a null or empty password falls back to
  /// cnf(userName). Only when both are present is a plain-text credential built.
  /// </summary>
  internal static unsafe IDBCredential CreateDbCredential(sbyte* userName, sbyte* password)
  {
    IDBCredential credential;
    if (userName == null)
      credential = new GuestDBCredential();
    else if (password == null || strlen(password) == 0u)
      credential = cnf(userName);
    else
      credential = new PlainTextDBCredential(new string(userName), new string(password));
    return credential;
  }

  internal static void DoNothing()
  {
  }

  /// <summary>
  /// Checks the byte at offset 93 of each of the 16376 categories, and returns null when every flag
  /// is set, so callers must treat null as all true; one clear byte returns the full array.
  /// </summary>
  internal static unsafe bool[] GetCategoryFlags()
  {
    bool[] flags = new bool[16376];
    bool allSet = true;
    for (short index = 0; index < 16376; index++)
    {
      flags[index] = ((byte*) GetCategory(index))[93] != 0;
      if (!flags[index])
        allSet = false;
    }
    return allSet ? null : flags;
  }

  /// <summary>
  /// Same as GetCategoryFlags, but it reads the byte at offset 94.
  /// </summary>
  internal static unsafe bool[] GetCategoryAltFlags()
  {
    bool[] flags = new bool[16376];
    bool allSet = true;
    for (short index = 0; index < 16376; index++)
    {
      flags[index] = ((byte*) GetCategory(index))[94] != 0;
      if (!flags[index])
        allSet = false;
    }
    return allSet ? null : flags;
  }

  internal static unsafe std.ca* GetBeginIterator(std.bz* tree, std.ca* result)
  {
    // The begin iterator wraps the node in the head's offset-0 link, while the end iterator in
    // GetEndIterator wraps the head node itself at tree offset 4.
    InsertNode(result, *GetRootLinkSlot(tree), (std.co*) tree);
    return result;
  }

  internal static unsafe std.ca* GetEndIterator(std.bz* tree, std.ca* result)
  {
    InsertNode(result, *(std.cn._Node**) ((byte*) tree + 4), (std.co*) tree);
    return result;
  }

  /// <summary>
  /// First frees every node reachable from the head's offset-4 link, then points all three head
  /// links back at the head and zeroes the count at offset 8, which leaves an empty tree.
  /// </summary>
  internal static unsafe void ClearTree(std.bz* tree)
  {
    DestroyTreeNodes(tree, *GetRightmostSlot(tree));
    std.cn._Node* head = *(std.cn._Node**) ((byte*) tree + 4);
    *GetRightmostSlot(tree) = head;
    *GetRootLinkSlot(tree) = head;
    *GetLeftmostSlot(tree) = head;
    *(int*) ((byte*) tree + 8) = 0;
  }

  internal static unsafe msclr.cb* StoreTaskQueueHandle(msclr.cb* self, KernelTaskQueue target)
  {
    // GCHandle.Alloc makes a normal handle that keeps the target alive, and its value is stored in
    // self's first pointer slot. The handle must be freed exactly once through the matching Free
    // method.
    IntPtr handle = (IntPtr) GCHandle.Alloc(target);
    *(void**) self = handle.ToPointer();
    return self;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void FreeTaskQueueHandle(msclr.cb* self)
  {
    // Frees the handle and nulls the slot, so any later Set or Get on this slot would rebuild a
    // handle from a null pointer.
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    handle.Free();
    *(void**) self = null;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe msclr.cb* SetTaskQueueTarget(msclr.cb* self, KernelTaskQueue target)
  {
    // Retargets the existing handle instead of allocating a new one, so no extra handle is left to
    // free.
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    handle.Target = target;
    return self;
  }

  [SecuritySafeCritical]
  internal static unsafe KernelTaskQueue GetTaskQueueTarget(msclr.cb* self)
  {
    // Reads the target back through the stored handle; ReadTaskQueueTarget does the same thing.
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    return (KernelTaskQueue) handle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe KernelTaskQueue ReadTaskQueueTarget(msclr.cb* self)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    return (KernelTaskQueue) handle.Target;
  }

  /// <summary>
  /// Same handle pattern as StoreTaskQueueHandle, for an ITask.
  /// </summary>
  internal static unsafe msclr.cc* StoreTaskHandle(msclr.cc* self, ITask target)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc(target);
    *(void**) self = handle.ToPointer();
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void FreeTaskHandle(msclr.cc* self)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    handle.Free();
    *(void**) self = null;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe msclr.cc* SetTaskTarget(msclr.cc* self, ITask target)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    handle.Target = target;
    return self;
  }

  [SecuritySafeCritical]
  internal static unsafe ITask GetTaskTarget(msclr.cc* self)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    return (ITask) handle.Target;
  }

  /// <summary>
  /// Same handle pattern, holding the task-to-name dictionary.
  /// </summary>
  internal static unsafe msclr.cd* StoreTaskNameMap(msclr.cd* self, Dictionary<ITask, string> target)
  {
    IntPtr handle = (IntPtr) GCHandle.Alloc(target);
    *(void**) self = handle.ToPointer();
    return self;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void FreeTaskNameMap(msclr.cd* self)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    handle.Free();
    *(void**) self = null;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe msclr.cd* SetTaskNameMapTarget(msclr.cd* self, Dictionary<ITask, string> target)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    handle.Target = target;
    return self;
  }

  [SecuritySafeCritical]
  internal static unsafe Dictionary<ITask, string> GetTaskNameMap(msclr.cd* self)
  {
    GCHandle handle = (GCHandle) new IntPtr(*(void**) self);
    return (Dictionary<ITask, string>) handle.Target;
  }

  internal static unsafe std.cf* MakeBeginIterator(std.ce* list, std.cf* result)
  {
    // For these lists, begin wraps the node stored in the head's first slot, while end wraps the
    // head node at list offset 4.
    MakeIterator(result, *GetHeadRootSlot(list), (std.cu*) list);
    return result;
  }

  internal static unsafe std.cf* MakeEndIterator(std.ce* list, std.cf* result)
  {
    MakeIterator(result, *(std.ct._Node**) ((byte*) list + 4), (std.cu*) list);
    return result;
  }

  internal static unsafe std.ci* GetIteratorPointer(std.cf* iterator)
  {
    return GetIteratorAddress(iterator);
  }

  internal static unsafe bool IteratorNotEquals(std.al* self, std.al* right)
  {
    // Negates IteratorEquals, which compares only the node pointer in each iterator's first slot.
    return !IteratorEquals(self, right);
  }

  internal static unsafe std.cj* GetIteratorBase(std.ca* iterator)
  {
    return GetIteratorNode(iterator);
  }

  internal static unsafe std.ca* IncrementIterator(std.ca* iterator)
  {
    // Advances through cri, then returns the same iterator so calls can be chained.
    IncrementIteratorNode((std.ai*) iterator);
    return iterator;
  }

  internal static unsafe bool IteratorNotEquals(std.ai* self, std.ai* right)
  {
    return !IteratorEquals(self, right);
  }

  internal static unsafe std.ca* FindIteratorByKey(std.bz* tree, std.ca* result, short* keyValue)
  {
    // Wraps the node found by FindLowerBoundNode; when no key qualifies, that node is the head, so
    // the result equals the end iterator.
    InsertNode(result, FindLowerBoundNode(tree, keyValue), (std.co*) tree);
    return result;
  }

  /// <summary>
  /// Recurses down each node's offset-8 link, then moves along its offset-0 link, and for each node
  /// calls cul on cuk of the node's value before freeing it. The walk stops at a node whose byte at
  /// offset 21 is nonzero.
  /// </summary>
  internal static unsafe void DestroyTreeNodes(std.bz* tree, std.cn._Node* rootNode)
  {
    std.cn._Node* node = rootNode;
    while (*GetNodeIsNilPointer(node) == 0)
    {
      DestroyTreeNodes(tree, *GetLeftLink(node));
      node = *GetParentLink(node);
      cul((std.HandleCopier*) ((byte*) tree + 13), cuk(GetNodeValuePointer(rootNode)));
      DeallocateNode((std.cp*) ((byte*) tree + 12), rootNode, 1u);
      rootNode = node;
    }
  }

  internal static unsafe std.cn._Node** GetRootLinkSlot(std.bz* tree)
  {
    // The head node pointer sits at tree offset 4, and this returns the address of its offset-0
    // link.
    return GetParentLink(*(std.cn._Node**) ((byte*) tree + 4));
  }

  /// <summary>
  /// The pivot comes from whereNode's offset-8 link, and the pivot's offset-0 child is handed over
  /// to whereNode. Whichever slot pointed at whereNode, either the head's offset-4 slot or a link
  /// of the node in whereNode's offset-4 link, is redirected to pivot before whereNode is hung
  /// under pivot.
  /// </summary>
  internal static unsafe void RotateLeft(std.bz* tree, std.cn._Node* whereNode)
  {
    std.cn._Node* pivot = *GetLeftLink(whereNode);
    *GetLeftLink(whereNode) = *GetParentLink(pivot);
    if (*GetNodeIsNilPointer(*GetParentLink(pivot)) == 0)
      *GetRightLink(*GetParentLink(pivot)) = whereNode;
    *GetRightLink(pivot) = *GetRightLink(whereNode);
    // When whereNode sits in the head's offset-4 slot, it has no node above it to patch, so the
    // head slot itself takes the pivot.
    if (whereNode == *GetRightmostSlot(tree))
      *GetRightmostSlot(tree) = pivot;
    else if (whereNode == *GetParentLink(*GetRightLink(whereNode)))
      *GetParentLink(*GetRightLink(whereNode)) = pivot;
    else
      *GetLeftLink(*GetRightLink(whereNode)) = pivot;
    *GetParentLink(pivot) = whereNode;
    *GetRightLink(whereNode) = pivot;
  }

  internal static unsafe std.cn._Node** GetLeftmostSlot(std.bz* tree)
  {
    return GetLeftLink(*(std.cn._Node**) ((byte*) tree + 4));
  }

  internal static unsafe std.cn._Node** GetRightmostSlot(std.bz* tree)
  {
    return GetRightLink(*(std.cn._Node**) ((byte*) tree + 4));
  }

  /// <summary>
  /// Mirror of RotateLeft: the pivot comes from the offset-0 link and the offset-8 link is used for
  /// reattachment.
  /// </summary>
  internal static unsafe void RotateRight(std.bz* tree, std.cn._Node* whereNode)
  {
    std.cn._Node* pivot = *GetParentLink(whereNode);
    *GetParentLink(whereNode) = *GetLeftLink(pivot);
    if (*GetNodeIsNilPointer(*GetLeftLink(pivot)) == 0)
      *GetRightLink(*GetLeftLink(pivot)) = whereNode;
    *GetRightLink(pivot) = *GetRightLink(whereNode);
    if (whereNode == *GetRightmostSlot(tree))
      *GetRightmostSlot(tree) = pivot;
    else if (whereNode == *GetLeftLink(*GetRightLink(whereNode)))
      *GetLeftLink(*GetRightLink(whereNode)) = pivot;
    else
      *GetParentLink(*GetRightLink(whereNode)) = pivot;
    *GetLeftLink(pivot) = whereNode;
    *GetRightLink(whereNode) = pivot;
  }

  internal static unsafe void ClearContainer(std.co* container)
  {
    // Frees only the head node stored at offset 4; the other nodes must be destroyed before this
    // call.
    DeallocateNode((std.cp*) ((byte*) container + 12), *(std.cn._Node**) ((byte*) container + 4), 1u);
  }

  internal static unsafe sbyte* GetNodeFlagPointer(std.cn._Node* node)
  {
    return (sbyte*) ((byte*) node + 20);
  }

  /// <summary>
  /// A nonzero byte at offset 21 marks a node that ends a walk; offset 20 holds a separate flag
  /// byte.
  /// </summary>
  internal static unsafe sbyte* GetNodeIsNilPointer(std.cn._Node* node)
  {
    return (sbyte*) ((byte*) node + 21);
  }

  /// <summary>
  /// The key is read through cum from the value stored at node offset 12.
  /// </summary>
  internal static unsafe short* GetNodeKeyPointer(std.cn._Node* node)
  {
    return cum(GetNodeValuePointer(node));
  }

  /// <summary>
  /// The links are at offset 0 (GetParentLink), offset 4 (GetRightLink) and offset 8 (GetLeftLink),
  /// and the value starts at offset 12.
  /// </summary>
  internal static unsafe std.cn._Node** GetParentLink(std.cn._Node* node)
  {
    return (std.cn._Node**) node;
  }

  internal static unsafe std.cn._Node** GetRightLink(std.cn._Node* node)
  {
    return (std.cn._Node**) ((byte*) node + 4);
  }

  internal static unsafe std.cn._Node** GetLeftLink(std.cn._Node* node)
  {
    return (std.cn._Node**) ((byte*) node + 8);
  }

  internal static unsafe std.cj* GetNodeValuePointer(std.cn._Node* node)
  {
    return (std.cj*) ((byte*) node + 12);
  }

  internal static unsafe std.cn._Node* FindMinNode(std.cn._Node* node)
  {
    // Follows offset-8 links until the next node is a nil marker; FindMaxNode does the same along
    // offset-0 links.
    while (*GetNodeIsNilPointer(*GetLeftLink(node)) == 0)
      node = *GetLeftLink(node);
    return node;
  }

  internal static unsafe std.cn._Node* FindMaxNode(std.cn._Node* node)
  {
    while (*GetNodeIsNilPointer(*GetParentLink(node)) == 0)
      node = *GetParentLink(node);
    return node;
  }

  internal static unsafe std.HandleCopier* GetSelf(std.HandleCopier* self)
  {
    return self;
  }

  internal static unsafe bool IsLessThan(std.ao* comparer, short* left, short* right)
  {
    // The comparer argument is ignored, and the keys are compared as signed shorts.
    return *left < *right;
  }

  /// <summary>
  /// Ignores count and the allocator, and frees a single node through delete.
  /// </summary>
  internal static unsafe void DeallocateNode(std.cp* allocator, std.cn._Node* node, uint count)
  {
    delete((void*) node);
  }

  internal static unsafe std.ct._Node** GetHeadRootSlot(std.ce* list)
  {
    return CastToLinkSlot(*(std.ct._Node**) ((byte*) list + 4));
  }

  internal static unsafe void ClearList(std.cu* list)
  {
    // Frees only the head node held at offset 4, the same way the tree head is freed.
    DeallocateNode((std.de*) ((byte*) list + 12), *(std.ct._Node**) ((byte*) list + 4), 1u);
  }

  internal static unsafe std.NativeCopyHelperA* GetSelfPointer(std.NativeCopyHelperA* self)
  {
    return self;
  }

  internal static unsafe void ClearMap(std.ChainList* list)
  {
    DeallocateNode((std.dg*) ((byte*) list + 12), *(std.ListTypes._Node**) ((byte*) list + 4), 1u);
  }

  internal static unsafe std.NativeMoveHelperA* GetSelfRef(std.NativeMoveHelperA* self)
  {
    return self;
  }

  internal static unsafe void ClearMultiMap(std.DequeList* list)
  {
    // Passes the head pointer at offset 4 to crc, with a count of 1.
    crc((std.dj*) ((byte*) list + 12), *(void**) ((byte*) list + 4), 1u);
  }

  internal static unsafe std.NativeSwapHelperA* GetSelfValue(std.NativeSwapHelperA* self)
  {
    return self;
  }

  internal static unsafe std.cf* MakeIterator(std.cf* iterator, std.ct._Node* node, std.cu* list)
  {
    crd((std.al*) iterator, node, list);
    return iterator;
  }

  internal static unsafe std.ci* GetIteratorAddress(std.cf* iterator)
  {
    return cre((std.al*) iterator);
  }

  internal static unsafe std.cf* AdvanceIterator(std.cf* iterator)
  {
    crf((std.al*) iterator);
    return iterator;
  }

  internal static unsafe bool IteratorEquals(std.al* self, std.al* right)
  {
    // Equality means the same node pointer; nothing beyond the first slot is compared.
    return *(void**) self == *(void**) right;
  }

  internal static unsafe std.ca* InsertNode(std.ca* iterator, std.cn._Node* node, std.co* list)
  {
    crg((std.ai*) iterator, node, list);
    return iterator;
  }

  internal static unsafe std.cj* GetIteratorNode(std.ca* iterator)
  {
    return crh((std.ai*) iterator);
  }

  internal static unsafe std.ai* IncrementIteratorNode(std.ai* iterator)
  {
    cri((std.dd*) iterator);
    return iterator;
  }

  internal static unsafe bool IteratorEquals(std.ai* self, std.ai* right)
  {
    return *(void**) self == *(void**) right;
  }

  internal static unsafe std.cn._Node* GetNodeFromIterator(std.dd* iterator)
  {
    return *(std.cn._Node**) iterator;
  }

  /// <summary>
  /// Starts at the node in the head's offset-4 slot, takes the offset-8 link when the node's key is
  /// below keyValue, and otherwise records the node and takes the offset-0 link. With keys 3, 5 and
  /// 8, asking for 5 returns the node holding 5, while asking for 9 returns the head.
  /// </summary>
  internal static unsafe std.cn._Node* FindLowerBoundNode(std.bz* tree, short* keyValue)
  {
    std.cn._Node* node = *GetRightmostSlot(tree);
    std.cn._Node* result = *(std.cn._Node**) ((byte*) tree + 4);
    while (*GetNodeIsNilPointer(node) == 0)
    {
      if (IsLessThan((std.ao*) tree, GetNodeKeyPointer(node), keyValue))
      {
        node = *GetLeftLink(node);
      }
      else
      {
        result = node;
        node = *GetParentLink(node);
      }
    }
    return result;
  }

  internal static unsafe std.HandleCopier* AssignSelf(std.HandleCopier* self, std.HandleCopier* other)
  {
    return self;
  }

  internal static unsafe std.ct._Node** CastToLinkSlot(std.ct._Node* node)
  {
    return (std.ct._Node**) node;
  }

  internal static unsafe std.NativeCopyHelperA* AssignSelfPointer(std.NativeCopyHelperA* self, std.NativeCopyHelperA* other)
  {
    return self;
  }

  internal static unsafe void DeallocateNode(std.de* allocator, std.ct._Node* node, uint count)
  {
    delete((void*) node);
  }

  internal static unsafe std.DequeBase* MakeBeginIterator(std.ChainMap* map, std.DequeBase* result)
  {
    // Begin wraps the node that cru gives for the map, while end wraps the head at map offset 4.
    cso(result, *cru(map), (std.ChainList*) map);
    return result;
  }

  internal static unsafe std.DequeBase* MakeEndIterator(std.ChainMap* map, std.DequeBase* result)
  {
    cso(result, *(std.ListTypes._Node**) ((byte*) map + 4), (std.ChainList*) map);
    return result;
  }

  internal static unsafe std.NativeMoveHelperA* AssignSelfRef(std.NativeMoveHelperA* self, std.NativeMoveHelperA* other)
  {
    return self;
  }

  internal static unsafe void DeallocateNode(std.dg* allocator, std.ListTypes._Node* node, uint count)
  {
    delete((void*) node);
  }

  internal static unsafe std.DequeHead* MakeBeginIterator(std.ChainHead* head, std.DequeHead* result)
  {
    // Begin wraps the node referenced through csd of the head, with cso's counterpart css building
    // the iterator.
    css(result, *csd(head), (std.DequeList*) head);
    return result;
  }
}
