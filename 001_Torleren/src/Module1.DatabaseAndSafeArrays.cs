/*
 * Wrapper layer over a native alarm-database server and over raw, 32-bit-laid-out vectors,
 * strings, bit vectors and COM SAFEARRAYs, all reached through int-sized pointer fields.
 * InitializeConnection sets up the registry object in irm and the server instance in irl once. The
 * database methods check irl, and usually the device handle 8 bytes into it, before forwarding,
 * and return -1 or 0 when the connection is missing. The container helpers read and write a
 * {first, last, end-of-capacity} pointer triple, where int elements are 4 bytes, string elements
 * are 28 bytes, and bit iterators are a word pointer plus a bit offset from 0 to 31. Lock helpers
 * zero their data pointer before SafeArrayAccessData, so unlock and detach can skip
 * SafeArrayUnaccessData when no pointer was recorded.
 */
using System;
using JaldeMex.Alarm.DB.Common;
using ScxSyncLcl;
internal partial class Module1
{
    /// <summary>
    /// Writes only the VARTYPE word at offset 0 (an array of VARIANT_BOOL) before handing the
    /// variant and bit vector to phd, whose result is returned unchanged.
    /// </summary>
    internal static unsafe bool WriteBoolByRefVariant(
      tagVARIANT* Var,
      std.BitVectorHeader* Values)
    {
      *(ushort*) Var = (ushort) (VARENUM.VT_ARRAY | VARENUM.VT_BOOL);
      return phd(Var, Values);
    }

    /// <summary>
    /// Same pattern as WriteBoolByRefVariant, with the VARTYPE marked as an array of BSTR and the
    /// string records passed to phg.
    /// </summary>
    internal static unsafe bool WriteStringByRefVariant(
      tagVARIANT* Var,
      std.RecordVector* Values)
    {
      *(ushort*) Var = (ushort) (VARENUM.VT_ARRAY | VARENUM.VT_BSTR);
      return phg(Var, Values);
    }

    internal static uint GetCurrentUserId() => itq;

    /// <summary>
    /// Runs the setup only while irl is null, so calls made after a successful setup return at
    /// once. irl is assigned near the end, which means every accessor below treats the database as
    /// unavailable until the whole sequence has run.
    /// </summary>
    internal static unsafe void InitializeConnection(ServerSettings* serverSettings)
    {
      if (irl != null)
        return;
      kun();
      // Raw 528-byte block that pxc initializes in place. If the allocation returns null, registry
      // is null and that null is what gets stored and redirected.
      JaldeMex.Alarm.DB.Server.CiRegistry* memory = (JaldeMex.Alarm.DB.Server.CiRegistry*) AllocateMemory(528U);
      JaldeMex.Alarm.DB.Server.CiRegistry* registry;
      try
      {
        registry = memory != null ? pxc(memory, serverSettings) : null;
      }
      catch
      {
        // If the in-place initialization throws, the raw block is freed here before rethrowing, so
        // nothing is leaked and irm is left untouched.
        delete((void*) memory);
        throw;
      }
      // The registry pointer is kept in irm before redirection and pxt, so both of those see the
      // same object that later code reads from irm.
      irm = registry;
      ScxRegistryRedirect((CScxRegAPI*) registry);
      pxt(irm);
      // Any exception from the earlier steps leaves irl null, so a later InitializeConnection call
      // goes through the whole sequence again.
      irl = GetOrCreateServerInstance();
      ApplyServerSettings(irl, serverSettings);
    }

    /// <summary>
    /// The device handle lives 8 bytes into the server object. The result is false whenever
    /// InitializeConnection has not completed.
    /// </summary>
    internal static unsafe bool IsDatabaseOpen()
    {
      return irl != null && IsDeviceValid((DatabaseHandle*) ((byte*) irl + 8));
    }

    /// <summary>
    /// Same offset-8 handle as IsDatabaseOpen, but this asks IsDeviceEmpty rather than
    /// IsDeviceValid.
    /// </summary>
    internal static unsafe bool IsDatabaseReady()
    {
      return irl != null && IsDeviceEmpty((DatabaseHandle*) ((byte*) irl + 8));
    }

    /// <summary>
    /// Only requires irl to exist, not a valid device, because this call precedes the device being
    /// usable. It returns -1 when not initialized, otherwise ptt's result narrowed to short.
    /// </summary>
    internal static unsafe short ConnectToServer(sbyte* serverIP)
    {
      return irl != null ? (short) ptt(irl, serverIP) : (short) -1;
    }

    /// <summary>
    /// Returns -1 when the server is missing or its device handle is invalid, otherwise pud's
    /// result narrowed to short. The remaining object and permission calls below follow this same
    /// guard.
    /// </summary>
    internal static unsafe short DeleteArea(uint ObjectId, int bDeleteEmptyParent)
    {
      return irl == null || !IsDeviceValid((DatabaseHandle*) ((byte*) irl + 8)) ? (short) -1 : (short) pud(irl, ObjectId, bDeleteEmptyParent);
    }

    /// <summary>
    /// Reads the 16-bit type tag at offset 0. Tag 1 yields 0.0 and success, tag 4 copies the float
    /// stored 8 bytes into the variant, and every other tag returns -1 and leaves *PropertyValue
    /// unwritten.
    /// </summary>
    internal static unsafe short TryGetFloatValue(t_variant* Value, float* PropertyValue)
    {
      short result = 0;
      switch (*(ushort*) Value)
      {
        case 1:
          *PropertyValue = 0.0f;
          break;
        case 4:
          *PropertyValue = *(float*) ((int) Value + 8);
          break;
        default:
          result = (short) -1;
          break;
      }
      return result;
    }

    /// <summary>
    /// Returns 0 when the server is not initialized. There is no device-validity check here, unlike
    /// DeleteArea.
    /// </summary>
    internal static unsafe uint FindChildAreaId(uint ParentAreaId, ushort AreaIndex)
    {
      return irl != null ? puj(irl, ParentAreaId, AreaIndex) : 0U;
    }

    internal static unsafe uint GetAreaIdByIndex(ushort AreaIndex)
    {
      return irl != null ? puk(irl, AreaIndex) : 0U;
    }

    /// <summary>
    /// Splits the 64-bit value into the low and high 32-bit halves of the FILETIME. For example
    /// 0x1_0000_0005 gives low 5 and high 1. Zero and negative timestamps both produce an all-zero
    /// FILETIME.
    /// </summary>
    internal static unsafe void ConvertToFileTime(long Timestamp, _FILETIME* FileTime)
    {
      if (Timestamp > 0L)
      {
        *(int*) FileTime = (int) Timestamp;
        *((int*) FileTime + 1) = (int) (Timestamp >> 32);
      }
      else
      {
        *((int*) FileTime + 1) = 0;
        *(int*) FileTime = 0;
      }
    }

    internal static unsafe short GetObjectState(uint ObjectId, short* State)
    {
      return irl == null || !IsDeviceValid((DatabaseHandle*) ((byte*) irl + 8)) ? (short) -1 : (short) pum(irl, ObjectId, State);
    }

    /// <summary>
    /// True only for states 2 and 4.
    /// </summary>
    internal static bool IsAlarmSetState(uint AlarmState)
    {
      switch (AlarmState)
      {
        case 2:
        case 4:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// True only for states 0 and 3. State 0 also counts as mixed in IsAlarmMixedState, so the
    /// three predicates overlap.
    /// </summary>
    internal static bool IsAlarmClearedState(uint AlarmState)
    {
      switch (AlarmState)
      {
        case 0:
        case 3:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// True only for states 0 and 2, each of which is also matched by one of the two predicates
    /// above.
    /// </summary>
    internal static bool IsAlarmMixedState(uint AlarmState)
    {
      switch (AlarmState)
      {
        case 0:
        case 2:
          return true;
        default:
          return false;
      }
    }

    internal static bool IsAlarmStateOne(uint AlarmState) => AlarmState == 1U;

    internal static unsafe short SetUserPermission(uint ObjectId, sbyte* UserName, _USER_ACL Permission)
    {
      return irl == null || !IsDeviceValid((DatabaseHandle*) ((byte*) irl + 8)) ? (short) -1 : (short) pup(irl, ObjectId, UserName, Permission);
    }

    /// <summary>
    /// Passes the stored current-user id (the same value GetCurrentUserId returns) in the ObjectId
    /// position of pup, so the permission is applied to that user's object.
    /// </summary>
    internal static unsafe short SetCurrentUserPermission(sbyte* UserName, _USER_ACL Permission)
    {
      uint currentUserId = itq;
      return irl == null || !IsDeviceValid((DatabaseHandle*) ((byte*) irl + 8)) ? (short) -1 : (short) pup(irl, currentUserId, UserName, Permission);
    }

    internal static unsafe short SetStatus(short status)
    {
      return irl == null || !IsDeviceValid((DatabaseHandle*) ((byte*) irl + 8)) ? (short) -1 : (short) pus(irl, status);
    }

    internal static unsafe short GetStatus() => put(irl);

    internal static unsafe short GetObjectDetails(uint objectId)
    {
      return puw(irl, objectId, 56626228U, 0U, 0U);
    }

    internal static short GetLastError() => qjd();

    /// <summary>
    /// Counts characters up to the terminating null, which is not included. An empty string yields
    /// length 0 and is still passed to jle.
    /// </summary>
    internal static unsafe std.StringBuffer* ConstructStringFromCString(std.StringBuffer* self, char* _Ptr)
    {
      char* end = _Ptr;
      while (*end != '\0')
        ++end;
      uint length = (uint) (end - _Ptr);
      return jle(self, _Ptr, length);
    }

    /// <summary>
    /// Copies the SAFEARRAY pointer found 8 bytes into the VARIANT into the first field. The data
    /// field is zeroed before SafeArrayAccessData, so UnlockSafeArray can tell whether a data
    /// pointer was recorded.
    /// </summary>
    internal static unsafe LockedIntArray* LockSafeArrayFromVariant(LockedIntArray* self, tagVARIANT* Value)
    {
      *(int*) self = *((int*) Value + 2);
      int* data = (int*) self + 1;
      *data = 0;
      SafeArrayAccessData((tagSAFEARRAY*) *(int*) self, (void**) data);
      return self;
    }

    /// <summary>
    /// Skips SafeArrayUnaccessData when the data field is zero, so a lock that never recorded a
    /// pointer is not unbalanced.
    /// </summary>
    internal static unsafe void UnlockSafeArray(LockedIntArray* self)
    {
      if (*((int*) self + 1) == 0)
        return;
      SafeArrayUnaccessData((tagSAFEARRAY*) *(int*) self);
    }

    /// <summary>
    /// The locked data is read as 16-bit elements.
    /// </summary>
    internal static unsafe short* GetSafeArrayData(LockedIntArray* self) => (short*) *((int*) self + 1);

    /// <summary>
    /// Steps the data pointer by 2 bytes, which is one 16-bit element of the type GetSafeArrayData
    /// returns.
    /// </summary>
    internal static unsafe LockedIntArray* AdvanceArrayPointer(LockedIntArray* self)
    {
      *((int*) self + 1) = *((int*) self + 1) + 2;
      return self;
    }

    internal static unsafe void ReleaseSafeArray(SafeArrayHandle* self)
    {
      if (*((int*) self + 1) == 0)
        return;
      SafeArrayUnaccessData((tagSAFEARRAY*) *(int*) self);
    }

    /// <summary>
    /// Ends any active access and clears both fields, then returns the array, so the handle no
    /// longer refers to it and the caller becomes responsible for it. Calling this a second time
    /// returns null.
    /// </summary>
    internal static unsafe tagSAFEARRAY* DetachSafeArray(SafeArrayHandle* self)
    {
      if (*((int*) self + 1) != 0)
      {
        SafeArrayUnaccessData((tagSAFEARRAY*) *(int*) self);
        *((int*) self + 1) = 0;
      }
      tagSAFEARRAY* safeArray = (tagSAFEARRAY*) *(int*) self;
      *(int*) self = 0;
      return safeArray;
    }

    /// <summary>
    /// Resets first, last and end-of-capacity to null without freeing anything, which leaves an
    /// empty vector.
    /// </summary>
    internal static unsafe std.IntArray* ClearIntVectorFields(std.IntArray* self)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
      return self;
    }

    /// <summary>
    /// Storage is deleted only when the first pointer is set. All three fields are zeroed either
    /// way, so a second call does nothing.
    /// </summary>
    internal static unsafe void FreeIntVector(std.IntArray* self)
    {
      if (*(int*) self != 0)
      {
        ReleaseContainerBase((std._Container_base0*) self);
        delete((void*) *(int*) self);
      }
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
    }

    /// <summary>
    /// Appends *_Val at the last pointer. The second branch covers a value that lives inside this
    /// vector's own storage: pll may move the storage when last equals end-of-capacity, so the
    /// element is re-located by index instead of through the old pointer.
    /// </summary>
    internal static unsafe void AppendInt(std.IntArray* self, int* _Val)
    {
      int* value = _Val;
      int* end = (int*) *((int*) self + 1);
      // Half-open test: the value is outside when it is at or past last, or before first.
      if ((uint) value >= (uint) end || (uint) *(int*) self > (uint) value)
      {
        // When last equals end-of-capacity there is no free slot, so pll is asked for at least one
        // more element before writing.
        if ((int) end == *((int*) self + 2))
          pll(self, 1U);
        int* slot = (int*) *((int*) self + 1);
        int* slotCopy = slot;
        try
        {
          if (slot != null)
            *slot = *value;
        }
        catch
        {
          delete((void*) slotCopy, (void*) slot);
          throw;
        }
        *((int*) self + 1) = *((int*) self + 1) + 4;
      }
      else
      {
        // Byte distance from first divided by 4. For example, _Val at first+8 gives index 2, which
        // is then re-read from the possibly new first pointer.
        long index = (long) ((int) _Val - *(int*) self) >> 2;
        if ((int) end == *((int*) self + 2))
          pll(self, 1U);
        int* source = (int*) *(int*) self + index;
        int* slot = (int*) *((int*) self + 1);
        int* slotCopy = slot;
        try
        {
          if (slot != null)
            *slot = *source;
        }
        catch
        {
          delete((void*) slotCopy, (void*) slot);
          throw;
        }
        *((int*) self + 1) = *((int*) self + 1) + 4;
      }
    }

    /// <summary>
    /// Begin iterator: the word pointer from the header's first field with bit offset 0.
    /// </summary>
    internal static unsafe std.BitIterator2* CreateBitIterator(std.BitVectorHeader* self, std.BitIterator2* result)
    {
      *(int*) result = *(int*) self;
      *((int*) result + 1) = 0;
      return result;
    }

    internal static unsafe std.BitIterator* CreateBitIteratorBase(std.BitVectorHeader* self, std.BitIterator* result)
    {
      *(int*) result = *(int*) self;
      *((int*) result + 1) = 0;
      return result;
    }

    /// <summary>
    /// Starts at the first word and advances by the bit count stored in the header's fifth int,
    /// which yields the end position. For example, a count of 40 moves one word (4 bytes) forward
    /// and sets the bit offset to 8. A count of 0 leaves it at the begin position.
    /// </summary>
    internal static unsafe std.BitIterator2* CreateBitIteratorWithCount(std.BitVectorHeader* self, std.BitIterator2* result)
    {
      *(int*) result = *(int*) self;
      *((int*) result + 1) = 0;
      uint count = (uint) *((int*) self + 4);
      if (0U < count)
        AdvanceBitIteratorBy((std.BitIterator*) result, (int) count);
      return result;
    }

    internal static unsafe std.BitIterator* CreateBitIteratorBaseWithCount(std.BitVectorHeader* self, std.BitIterator* result)
    {
      *(int*) result = *(int*) self;
      *((int*) result + 1) = 0;
      uint count = (uint) *((int*) self + 4);
      if (0U < count)
        AdvanceBitIteratorBy(result, (int) count);
      return result;
    }

    /// <summary>
    /// Bit count read from the fifth int (offset 16) of the header, which is the same field the
    /// WithCount iterators use.
    /// </summary>
    internal static unsafe uint GetBitCount(std.BitVectorHeader* self) => (uint) *((int*) self + 4);

    /// <summary>
    /// Bit offsets 0 to 30 just increment. At 31 the offset wraps to 0 and the word pointer moves 4
    /// bytes to the next 32-bit word.
    /// </summary>
    internal static unsafe std.BitIterator* IncrementBitIterator(std.BitIterator* self)
    {
      uint bitOffset = (uint) *((int*) self + 1);
      if (bitOffset < 31U)
      {
        *((int*) self + 1) = (int) bitOffset + 1;
      }
      else
      {
        *((int*) self + 1) = 0;
        *(int*) self = *(int*) self + 4;
      }
      return self;
    }

    /// <summary>
    /// True unless both the word pointer and the bit offset match.
    /// </summary>
    internal static unsafe bool IsBitIteratorNotEqual(std.BitIterator* self, std.BitIterator* _Right)
    {
      return ((*(int*) self != *(int*) _Right ? 0 : (*((int*) self + 1) == *((int*) _Right + 1) ? 1 : 0)) == 0 ? 1 : 0) != 0;
    }

    /// <summary>
    /// Same locking scheme as LockSafeArrayFromVariant, here for an array of BSTR pointers.
    /// </summary>
    internal static unsafe LockedStringArray* LockStringArrayFromVariant(LockedStringArray* self, tagVARIANT* Value)
    {
      *(int*) self = *((int*) Value + 2);
      int* data = (int*) self + 1;
      *data = 0;
      SafeArrayAccessData((tagSAFEARRAY*) *(int*) self, (void**) data);
      return self;
    }

    internal static unsafe void UnlockStringArray(LockedStringArray* self)
    {
      if (*((int*) self + 1) == 0)
        return;
      SafeArrayUnaccessData((tagSAFEARRAY*) *(int*) self);
    }

    internal static unsafe char** GetStringArrayData(LockedStringArray* self) => (char**) *((int*) self + 1);

    /// <summary>
    /// Elements are 4-byte string pointers, so index 3 is 12 bytes past the locked data pointer. No
    /// bounds are checked.
    /// </summary>
    internal static unsafe char** GetStringArrayElement(LockedStringArray* self, uint Index)
    {
      return (char**) ((int) Index * 4 + *((int*) self + 1));
    }

    /// <summary>
    /// Moves one 4-byte string pointer forward.
    /// </summary>
    internal static unsafe LockedStringArray* AdvanceStringArrayPointer(LockedStringArray* self)
    {
      *((int*) self + 1) = *((int*) self + 1) + 4;
      return self;
    }

    internal static unsafe std.RecordVector* InitializeStringVector(std.RecordVector* self)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
      return self;
    }

    /// <summary>
    /// Same self-aliasing logic as AppendInt, but with 28-byte string records and pmh for growth.
    /// The new slot is first set to an empty string (capacity 7, length 0, first character null) so
    /// that qvf copies into a valid object.
    /// </summary>
    internal static unsafe void AppendString(std.RecordVector* self, std.StringBuffer* _Val)
    {
      std.StringBuffer* value = _Val;
      std.StringBuffer* end = (std.StringBuffer*) *((int*) self + 1);
      if ((uint) value >= (uint) end || (uint) *(int*) self > (uint) value)
      {
        if ((int) end == *((int*) self + 2))
          pmh(self, 1U);
        std.StringBuffer* slot = (std.StringBuffer*) *((int*) self + 1);
        std.StringBuffer* slotCopy = slot;
        try
        {
          if (slot != null)
          {
            *((int*) slot + 5) = 7;
            *((int*) slot + 4) = 0;
            *(ushort*) slot = (ushort) 0;
            qvf(slot, value);
          }
        }
        catch
        {
          delete((void*) slotCopy, (void*) slot);
          throw;
        }
        *((int*) self + 1) = *((int*) self + 1) + 28;
      }
      else
      {
        // Element index from the byte offset. For example, _Val at first+56 gives index 2, re-read
        // after pmh may have moved the storage.
        long index = ((long) _Val - (long) *(int*) self) / 28L;
        if ((int) end == *((int*) self + 2))
          pmh(self, 1U);
        std.StringBuffer* source = (std.StringBuffer*) ((int) index * 28 + *(int*) self);
        std.StringBuffer* slot = (std.StringBuffer*) *((int*) self + 1);
        std.StringBuffer* slotCopy = slot;
        try
        {
          if (slot != null)
          {
            *((int*) slot + 5) = 7;
            *((int*) slot + 4) = 0;
            *(ushort*) slot = (ushort) 0;
            qvf(slot, source);
          }
        }
        catch
        {
          delete((void*) slotCopy, (void*) slot);
          throw;
        }
        *((int*) self + 1) = *((int*) self + 1) + 28;
      }
    }

    internal static unsafe void DisposeStringVector(std.RecordVector* self) => FreeStringVector(self);

    internal static unsafe std.RecordCursor* GetFirstStringIterator(std.RecordVector* self, std.RecordCursor* result)
    {
      *(int*) result = *(int*) self;
      return result;
    }

    internal static unsafe std.RecordIterator* GetFirstElementIterator(std.RecordVector* self, std.RecordIterator* result)
    {
      *(int*) result = *(int*) self;
      return result;
    }

    internal static unsafe std.RecordCursor* GetEndStringIterator(std.RecordVector* self, std.RecordCursor* result)
    {
      *(int*) result = *((int*) self + 1);
      return result;
    }

    internal static unsafe std.RecordIterator* GetEndElementIterator(std.RecordVector* self, std.RecordIterator* result)
    {
      *(int*) result = *((int*) self + 1);
      return result;
    }

    /// <summary>
    /// Byte span divided by the 28-byte record size. For example, an 84-byte span gives 3.
    /// </summary>
    internal static unsafe uint GetStringVectorSize(std.RecordVector* self)
    {
      return (uint) ((long) (*((int*) self + 1) - *(int*) self) / 28L);
    }

    /// <summary>
    /// Address of record _Pos, computed as first + 28·_Pos, with no bounds check.
    /// </summary>
    internal static unsafe std.StringBuffer* GetStringAt(std.RecordVector* self, uint _Pos)
    {
      return (std.StringBuffer*) ((int) _Pos * 28 + *(int*) self);
    }

    internal static unsafe std.StringBuffer* GetIteratorElement(std.RecordIterator* self) => (std.StringBuffer*) *(int*) self;

    /// <summary>
    /// Moves one 28-byte record forward, matching the record size used by AppendString and
    /// FreeStringVector.
    /// </summary>
    internal static unsafe std.RecordIterator* IncrementElementIterator(std.RecordIterator* self)
    {
      *(int*) self = *(int*) self + 28;
      return self;
    }

    internal static unsafe bool IsElementIteratorNotEqual(std.RecordIterator* self, std.RecordIterator* _Right)
    {
      return ((*(int*) self != *(int*) _Right ? 0 : 1) == 0 ? 1 : 0) != 0;
    }

    /// <summary>
    /// Copies both the word pointer and the bit offset, so the reference addresses the same bit as
    /// the iterator.
    /// </summary>
    internal static unsafe std.BitReference* CopyBitIterator(std.BitIterator2* self, std.BitReference* result)
    {
      *(int*) result = *(int*) self;
      *((int*) result + 1) = *((int*) self + 1);
      return result;
    }

    /// <summary>
    /// Same wrap rule as IncrementBitIterator: after bit 31 the offset goes back to 0 and the next
    /// word begins.
    /// </summary>
    internal static unsafe std.BitIterator2* AdvanceBitIterator(std.BitIterator2* self)
    {
      uint bitOffset = (uint) *((int*) self + 1);
      if (bitOffset < 31U)
      {
        *((int*) self + 1) = (int) bitOffset + 1;
      }
      else
      {
        *((int*) self + 1) = 0;
        *(int*) self = *(int*) self + 4;
      }
      return self;
    }

    /// <summary>
    /// Puts the string into the empty state (capacity 7, length 0, null first character) before pmv
    /// assigns the characters. Without that step pmv would run on an uninitialized object.
    /// </summary>
    internal static unsafe std.CStringBuffer* InitializeFromCString(std.CStringBuffer* self, char* _Ptr)
    {
      *((int*) self + 5) = 7;
      *((int*) self + 4) = 0;
      *(ushort*) self = (ushort) 0;
      char* end = _Ptr;
      while (*end != '\0')
        ++end;
      pmv(self, _Ptr, (uint) (end - _Ptr));
      return self;
    }

    internal static unsafe std.RecordCursor* InitializeStringIterator(std.RecordCursor* self)
    {
      *(int*) self = 0;
      return self;
    }

    internal static unsafe std.StringBuffer* GetIteratorTarget(std.RecordCursor* self) => (std.StringBuffer*) *(int*) self;

    internal static unsafe std.RecordCursor* IncrementStringIterator(std.RecordCursor* self)
    {
      *(int*) self = *(int*) self + 28;
      return self;
    }

    internal static unsafe std.PropertyHolder* ClearPropertyPointer(std.PropertyHolder* self)
    {
      *(int*) self = 0;
      return self;
    }

    /// <summary>
    /// The holder points at a node whose property data starts 8 bytes in.
    /// </summary>
    internal static unsafe _OBJECT_PROPERTY* GetPropertyAddress(std.PropertyHolder* self) => (_OBJECT_PROPERTY*) (*(int*) self + 8);

    internal static unsafe bool IsSyncObjectNotEqual(std.ObjectHeaderRef* self, std.ObjectHeaderRef* _Right)
    {
      return ((*(int*) self != *(int*) _Right ? 0 : 1) == 0 ? 1 : 0) != 0;
    }

    internal static unsafe std.HandleRef* ClearHandleRef(std.HandleRef* self)
    {
      *(int*) self = 0;
      return self;
    }

    /// <summary>
    /// Address of the pointer stored 8 bytes into the referenced node.
    /// </summary>
    internal static unsafe sbyte** GetHandleSlot(std.HandleRef* self) => (sbyte**) ((sbyte*) *(int*) self + 8);

    /// <summary>
    /// Address 8 bytes into the object the first field points at, read as a bool.
    /// </summary>
    internal static unsafe bool* GetFlagSlot(std.FlagArray* self) => (bool*) ((int*) *(int*) self + 2);

    internal static unsafe bool IsHandleNotEqual(std.HandleBase* self, std.HandleBase* _Right)
    {
      return ((*(int*) self != *(int*) _Right ? 0 : 1) == 0 ? 1 : 0) != 0;
    }

    internal static unsafe std.IteratorRef* AssignIteratorRef(std.IteratorRef* self, std.IteratorRef* other) => self;

    internal static unsafe SafeArrayHandle* InitializeSafeArrayHandle(SafeArrayHandle* self)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      return self;
    }

    /// <summary>
    /// Like DetachSafeArray, it ends any active access and clears the data field, but it keeps the
    /// array pointer in the handle instead of clearing it.
    /// </summary>
    internal static unsafe tagSAFEARRAY* DetachSafeArrayData(SafeArrayHandle* self)
    {
      if (*((int*) self + 1) != 0)
      {
        SafeArrayUnaccessData((tagSAFEARRAY*) *(int*) self);
        *((int*) self + 1) = 0;
      }
      return (tagSAFEARRAY*) *(int*) self;
    }

    /// <summary>
    /// Half-open range check: true for first ≤ _Ptr &lt; last. A one-past-the-end pointer is
    /// outside.
    /// </summary>
    internal static unsafe bool IsInVectorRange(std.IntArray* self, int* _Ptr)
    {
      return (uint) _Ptr < (uint) *((int*) self + 1) && (uint) *(int*) self <= (uint) _Ptr;
    }

    internal static unsafe void FreeIntVectorStorage(std.IntArray* self)
    {
      if (*(int*) self != 0)
      {
        ReleaseContainerBase((std._Container_base0*) self);
        delete((void*) *(int*) self);
      }
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
    }

    internal static unsafe void ReleaseVectorRange(std.IntArray* self, int* first, int* last)
    {
    }

    internal static unsafe std.IntVectorAllocator* InitializeIntVectorAllocator(std.IntVectorAllocator* self, std.AllocatorBase* _Al)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
      return self;
    }

    internal static unsafe void DestroyIntVectorAllocator(std.IntVectorAllocator* self)
    {
    }

    internal static unsafe std.BitRefIterator* GetFirstBitRef(std.BitVector* self, std.BitRefIterator* result)
    {
      *(int*) result = *(int*) self;
      return result;
    }

    internal static unsafe std.BitRefIterator* GetEndBitRef(std.BitVector* self, std.BitRefIterator* result)
    {
      *(int*) result = *((int*) self + 1);
      return result;
    }

    /// <summary>
    /// Same release pattern as FreeIntVector: delete only when storage exists, then zero all three
    /// fields.
    /// </summary>
    internal static unsafe void FreeBitVectorStorage(std.BitVectorStorage* self)
    {
      if (*(int*) self != 0)
      {
        ReleaseContainerBase((std._Container_base0*) self);
        delete((void*) *(int*) self);
      }
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
    }

    internal static unsafe std.BitReference* AssignBitReference(std.BitReference* self, std.BitRefPosition* _Right)
    {
      *(int*) self = *(int*) _Right;
      *((int*) self + 1) = *((int*) _Right + 1);
      return self;
    }

    /// <summary>
    /// Address of the 32-bit word that holds the referenced bit.
    /// </summary>
    internal static unsafe uint* GetBitWordPointer(std.BitReference* self) => (uint*) *(int*) self;

    /// <summary>
    /// Mask for the referenced bit. For example, offset 5 gives 0x20.
    /// </summary>
    internal static unsafe uint GetBitMask(std.BitReference* self) => 1U << *((int*) self + 1);

    internal static unsafe std.BitIterator* InitializeBitIteratorBase(
      std.BitIterator* self,
      uint* _Ptr,
      std._Container_base0* _Mypvbool)
    {
      *(int*) self = (int) _Ptr;
      *((int*) self + 1) = 0;
      return self;
    }

    /// <summary>
    /// Moves the position by _Off bits. The forward case adds the offset, then steps (sum &gt;&gt;
    /// 5) words and keeps sum &amp; 31. For example, bit 30 plus 5 gives 35, which is one word
    /// ahead at bit 3. The first branch handles moving back past the start of the current word:
    /// from bit 2 with _Off −5 the sum is −3, the pointer moves back one word and the bit becomes
    /// 29.
    /// </summary>
    internal static unsafe std.BitIterator* AdvanceBitIteratorBy(std.BitIterator* self, int _Off)
    {
      int bitOffset;
      if (_Off < 0 && (uint) *((int*) self + 1) < (uint) -_Off)
      {
        bitOffset = _Off + *((int*) self + 1);
        *(int*) self = *(int*) self + (-4 - ((int) ((uint) (-1 - bitOffset) >> 5) << 2));
        *((int*) self + 1) = bitOffset & 31;
      }
      else
      {
        bitOffset = _Off + *((int*) self + 1);
        *(int*) self = *(int*) self + ((int) ((uint) bitOffset >> 5) << 2);
        *((int*) self + 1) = bitOffset & 31;
      }
      return self;
    }

    internal static unsafe bool IsBitIteratorEqual(std.BitIterator* self, std.BitIterator* _Right)
    {
      return (*(int*) self == *(int*) _Right && *((int*) self + 1) == *((int*) _Right + 1) ? 1 : 0) != 0;
    }

    internal static unsafe void IncrementBitIteratorPosition(std.BitIterator* self)
    {
      uint bitOffset = (uint) *((int*) self + 1);
      if (bitOffset < 31U)
      {
        *((int*) self + 1) = (int) bitOffset + 1;
      }
      else
      {
        *((int*) self + 1) = 0;
        *(int*) self = *(int*) self + 4;
      }
    }

    /// <summary>
    /// Half-open range check over the 28-byte records, used the same way as IsInVectorRange.
    /// </summary>
    internal static unsafe bool IsStringInRange(std.RecordVector* self, std.StringBuffer* _Ptr)
    {
      return (uint) _Ptr < (uint) *((int*) self + 1) && (uint) *(int*) self <= (uint) _Ptr;
    }

    /// <summary>
    /// For each record, a heap buffer is deleted only when the capacity word at offset 20 is 8 or
    /// more. Smaller capacities mean the characters are stored inside the record, so there is
    /// nothing separate to free. Each record is reset to the empty state before the block itself is
    /// deleted and the fields are zeroed.
    /// </summary>
    internal static unsafe void FreeStringVector(std.RecordVector* self)
    {
      if (*(int*) self != 0)
      {
        ReleaseContainerBase((std._Container_base0*) self);
        std.StringBuffer* end = (std.StringBuffer*) *((int*) self + 1);
        for (std.StringBuffer* item = (std.StringBuffer*) *(int*) self; (IntPtr) item != (IntPtr) end; item = (std.StringBuffer*) ((int) item + 28))
        {
          std.StringBuffer* buffer = (std.StringBuffer*) *(int*) item;
          if (buffer != null && 8U <= (uint) *((int*) item + 5))
            delete((void*) buffer);
          *((int*) item + 5) = (int) (ushort) 7;
          *((int*) item + 4) = 0;
          *(ushort*) item = (ushort) 0;
        }
        delete((void*) *(int*) self);
      }
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
    }

    internal static unsafe void ReleaseStringRange(std.RecordVector* self, std.StringBuffer* first, std.StringBuffer* last)
    {
    }

    internal static unsafe std.BitVectorBuffer* InitializeBitVectorBuffer(std.BitVectorBuffer* self, std.DivisionOperand* _Al)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
      return self;
    }

    internal static unsafe void DestroyBitVectorBuffer(std.BitVectorBuffer* self)
    {
    }

    internal static unsafe std.DivisionOperand* GetAllocatorRef(std.DivisionOperand* self) => self;

    internal static unsafe std.DivisionOperand* AssignAllocatorRef(std.DivisionOperand* self, std.DivisionOperand* other) => self;

    internal static unsafe std.RecordIterator* InitializeElementIterator(std.RecordIterator* self)
    {
      *(int*) self = 0;
      return self;
    }

    internal static unsafe std.RecordIterator* InitializeElementIteratorAt(
      std.RecordIterator* self,
      std.StringBuffer* _Parg,
      std._Container_base0* _Pvector)
    {
      *(int*) self = (int) _Parg;
      return self;
    }

    internal static unsafe std.StringBuffer* GetElementIteratorTarget(std.RecordIterator* self) => (std.StringBuffer*) *(int*) self;

    internal static unsafe bool IsElementIteratorEqual(std.RecordIterator* self, std.RecordIterator* _Right)
    {
      return (*(int*) self == *(int*) _Right ? 1 : 0) != 0;
    }

    internal static unsafe std.BitwiseOrOperand* AssignOrderRef(std.BitwiseOrOperand* self, std.BitwiseOrOperand* other) => self;

    internal static unsafe std.BitIterator2* InitializeBitIterator(
      std.BitIterator2* self,
      uint* _Ptr,
      std._Container_base0* _Mypvbool)
    {
      *(int*) self = (int) _Ptr;
      *((int*) self + 1) = 0;
      return self;
    }

    internal static unsafe std.BitIterator2* AdvanceBitIterator(std.BitIterator2* self, int _Off)
    {
      AdvanceBitIteratorBy((std.BitIterator*) self, _Off);
      return self;
    }

    /// <summary>
    /// Clears both fields first, so the result stays empty unless the other handle has a
    /// reference-count object and pgy accepts it. Only then does prh bind the buffer and count.
    /// </summary>
    internal static unsafe std.tr1.SharedBufferHandle* AssignSharedBufferHandle(std.tr1.SharedBufferHandle* self, std.tr1.SharedBufferHandle* _Other)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      std.tr1._Ref_count_base* refCountBase = (std.tr1._Ref_count_base*) *((int*) _Other + 1);
      CSparseBuffer* psbufOther = (CSparseBuffer*) *(int*) _Other;
      if (refCountBase != null && pgy(refCountBase))
        prh((std.tr1.SharedBuffer*) self, psbufOther, refCountBase);
      return self;
    }

    /// <summary>
    /// Unlike InitializeFromCString, this does not reset the string first. pmv assigns into the
    /// existing object, and its result is returned.
    /// </summary>
    internal static unsafe std.CStringBuffer* AssignFromCString(std.CStringBuffer* self, char* _Ptr)
    {
      char* end = _Ptr;
      while (*end != '\0')
        ++end;
      return pmv(self, _Ptr, (uint) (end - _Ptr));
    }

    internal static unsafe std.AllocatorHolder* InitializeAllocatorHolder(std.AllocatorHolder* self, Torleren.TorlerenAllocator* _Al) => self;

    internal static unsafe Torleren.TorlerenAllocator* GetTorlerenAllocator(Torleren.TorlerenAllocator* self) => self;

    internal static unsafe Torleren.TorlerenAllocator* AssignTorlerenAllocator(Torleren.TorlerenAllocator* self, Torleren.TorlerenAllocator* other) => self;

    internal static unsafe std.RecordCursor* InitializeStringIteratorWithElement(
      std.RecordCursor* self,
      std.StringBuffer* _Parg,
      std._Container_base0* _Pvector)
    {
      *(int*) self = (int) _Parg;
      return self;
    }

    internal static unsafe _OBJECT_PROPERTY* GetPropertyPointer(std.PropertyHolder* self) => (_OBJECT_PROPERTY*) (*(int*) self + 8);

    internal static unsafe std.ObjectHeaderRef* ClearSyncHandle(std.ObjectHeaderRef* self)
    {
      *(int*) self = 0;
      return self;
    }

    internal static unsafe bool IsSyncHandleEqual(std.ObjectHeaderRef* self, std.ObjectHeaderRef* _Right)
    {
      return (*(int*) self == *(int*) _Right ? 1 : 0) != 0;
    }

    internal static unsafe std.NotifyState* ClearNotifyState(std.NotifyState* self)
    {
      *(int*) self = 0;
      return self;
    }

    internal static unsafe bool* GetHandleFlag(std.HandleBase* self) => (bool*) ((int*) *(int*) self + 2);

    internal static unsafe bool IsHandleEqual(std.HandleBase* self, std.HandleBase* _Right)
    {
      return (*(int*) self == *(int*) _Right ? 1 : 0) != 0;
    }

    /// <summary>
    /// Creates a zero-based vector of Count elements and stores the pointer even when it is null.
    /// Returns true only if creation succeeded and SafeArrayAccessData returned 0, in which case
    /// the data pointer is in the second field.
    /// </summary>
    internal static unsafe bool CreateSafeArrayVector(SafeArrayHandleOwner* self, VARENUM Type, uint Count)
    {
      tagSAFEARRAY* safeArray = SafeArrayCreateVector((ushort) Type, 0, Count);
      *(int*) self = (int) safeArray;
      return safeArray != null && SafeArrayAccessData(safeArray, (void**) ((int*) self + 1)) == 0;
    }

    /// <summary>
    /// Capacity in elements: the byte span from first to end-of-capacity divided by 4.
    /// </summary>
    internal static unsafe uint GetIntVectorCapacity(std.IntArray* self)
    {
      return (uint) ((*((int*) self + 2) - *(int*) self) / 4);
    }

    internal static unsafe uint GetIntVectorSize(std.IntArray* self)
    {
      return (uint) ((*((int*) self + 1) - *(int*) self) / 4);
    }

    /// <summary>
    /// Fixed element limit, which CalculateVectorGrowth uses as its overflow bound.
    /// </summary>
    internal static unsafe uint GetIntVectorMaxSize(std.IntArray* self) => 1073741823U;

    internal static unsafe void EraseIntVectorRange(std.IntArray* self, int* _First, int* _Last)
    {
    }

    /// <summary>
    /// Proposes 1.5× the current capacity, but at least _Count. For example, capacity 10 gives 15,
    /// raised to 20 if _Count is 20. When adding the half would pass the limit, the proposal drops
    /// to 0, so _Count is returned.
    /// </summary>
    internal static unsafe uint CalculateVectorGrowth(std.IntArray* self, uint _Count)
    {
      int capacity = (*((int*) self + 2) - *(int*) self) / 4;
      int growth = capacity >> 1;
      uint newCapacity;
      if (1073741823U - (uint) growth < (uint) capacity)
        newCapacity = 0U;
      else
        newCapacity = (uint) (growth + capacity);
      uint result = newCapacity;
      if (newCapacity < _Count)
        result = _Count;
      return result;
    }

    /// <summary>
    /// The count is not used; the whole block is deleted.
    /// </summary>
    internal static unsafe void DeallocateIntBuffer(std.AllocatorBase* self, int* _Ptr, uint count)
    {
      delete((void*) _Ptr);
    }

    /// <summary>
    /// Starts from a null pointer triple so that pou sees an empty vector.
    /// </summary>
    internal static unsafe std.BitVector* InitializeBitVectorWithCount(std.BitVector* self, uint _Count, uint* _Val, std.ComplementOperand* _Al)
    {
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
      pou(self, _Count, _Val);
      return self;
    }

    internal static unsafe void FreeBitVectorData(std.BitVector* self)
    {
      if (*(int*) self != 0)
      {
        ReleaseContainerBase((std._Container_base0*) self);
        delete((void*) *(int*) self);
      }
      *(int*) self = 0;
      *((int*) self + 1) = 0;
      *((int*) self + 2) = 0;
    }

    /// <summary>
    /// Counts 32-bit words between first and last, not bits.
    /// </summary>
    internal static unsafe uint GetBitVectorSize(std.BitVector* self) => (uint) ((*((int*) self + 1) - *(int*) self) / 4);

    internal static unsafe void EraseBitRange(std.BitVector* self, uint* _First, uint* _Last)
    {
    }

    /// <summary>
    /// Rounds a bit count up to whole 32-bit words. For example, 33 bits need 2 words, 32 bits need
    /// 1, and 0 bits need 0.
    /// </summary>
    internal static uint GetRequiredWordCount(uint _Count) => _Count + 31U >> 5;

    /// <summary>
    /// Stores the word pointer and bit offset exactly as given. The offset is not reduced to the
    /// 0–31 range.
    /// </summary>
    internal static unsafe std.BitRefPosition* InitializeBitRefAt(
      std.BitRefPosition* self,
      uint* _Ptr,
      uint _Off,
      std._Container_base0* _Mypvbool)
    {
      *(int*) self = (int) _Ptr;
      *((int*) self + 1) = (int) _Off;
      return self;
    }
}
