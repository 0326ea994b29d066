/*
 * Drives the alarm list display and operator alarm commands. It picks the format and font used to
 * draw each alarm row, reads and writes alarm delay settings, and sends acknowledge, disable and
 * enable requests. Commands start from one alarm entry or a whole page (AlmSingleMsg, AlmPageMsg),
 * or from a category or priority group (AlmQueryCatMsg, AlmQueryPriMsg). Controls that hold a view
 * handle go through the client adaptor's row, category and priority calls; the others go out as
 * raw transaction messages built from their CLID list. Font choice flows from an alarm or event
 * state through AlarmGetDspFont or EventGetDspFont into CategoryGetDspFont. The remaining helpers
 * build tree head nodes, copy two-field pairs and run a lower-bound search over a tree map.
 */
using System;
using System.Collections.Generic;
using std;
using JaldeMex.Alarm.Client.Adaptor;

internal partial class Module1
{
  /// <summary>
  /// Allocates one node from the allocator stored 12 bytes into the container. It sets the node's
  /// left, parent and right links to the value held 4 bytes into the container, copied as 4-byte
  /// integers, and clears the color and nil bytes. BuildSetHead and BuildListHead repeat these
  /// steps for their own node types; BuildListHead writes the first link through CastToLinkSlot.
  /// </summary>
  internal static unsafe ListTypes._Node* BuildTreeHead(ChainList* list)
  {
    ListTypes._Node* node = AllocateListNode((ListNodeAllocator*) ((byte*) list + 12), 1u);
    *(int*) ListNodeLeft(node) = *(int*) ((byte*) list + 4);
    *(int*) ListNodeParent(node) = *(int*) ((byte*) list + 4);
    *(int*) ListNodeRight(node) = *(int*) ((byte*) list + 4);
    *ListNodeColor(node) = 0;
    *ListNodeIsNil(node) = 0;
    return node;
  }

  /// <summary>
  /// Hands the whole object to TidyDequeRoot and returns the same pointer, so calls can be chained.
  /// </summary>
  internal static unsafe DequeBase* ClearList(DequeBase* self)
  {
    TidyDequeRoot((DequeRoot*) self);
    return self;
  }

  internal static unsafe ChainTypes._Node* BuildSetHead(DequeList* list)
  {
    ChainTypes._Node* node = AllocateChainNode((ChainNodeAllocator*) ((byte*) list + 12), 1u);
    *(int*) ChainNodeLeft(node) = *(int*) ((byte*) list + 4);
    *(int*) ChainNodeParent(node) = *(int*) ((byte*) list + 4);
    *(int*) ChainNodeRight(node) = *(int*) ((byte*) list + 4);
    *ChainNodeColor(node) = 0;
    *ChainNodeIsNil(node) = 0;
    return node;
  }

  internal static unsafe DequeHead* ClearSetBase(DequeHead* self)
  {
    TidyDequeAllocator((DequeAllocator*) self);
    return self;
  }

  /// <summary>
  /// FindLowerBound also goes through CastToLinkSlot when it moves left, so that slot must stay the
  /// left link for the search to walk this tree correctly.
  /// </summary>
  internal static unsafe TreeTypes._Node* BuildListHead(TreeContainer* list)
  {
    TreeTypes._Node* node = AllocateTreeNode((TreeNodeAllocator*) ((byte*) list + 12), 1u);
    *(int*) CastToLinkSlot(node) = *(int*) ((byte*) list + 4);
    *(int*) TreeNodeParent(node) = *(int*) ((byte*) list + 4);
    *(int*) TreeNodeRight(node) = *(int*) ((byte*) list + 4);
    *TreeNodeColor(node) = 0;
    *TreeNodeIsNil(node) = 0;
    return node;
  }

  /// <summary>
  /// Each Assign* method builds the destination element in place through the matching Construct
  /// call, passing the source through a Forward call that returns its argument unchanged.
  /// </summary>
  internal static unsafe void AssignElement(NativeSwapHelperB* _Alval, SetBound* _Pdest, SetBound* _Src)
  {
    ConstructSetBound(_Alval, _Pdest, ForwardSetBound(_Src));
  }

  internal static unsafe void AssignEntry(NativeCopyHelperC* _Alval, SetIterator* _Pdest, SetIterator* _Src)
  {
    ConstructSetIterator(_Alval, _Pdest, ForwardSetIterator(_Src));
  }

  internal static unsafe void AssignSlot(NativeMoveHelperA* _Alval, DequeIterator* _Pdest, DequeIterator* _Src)
  {
    ConstructDequeIterator(_Alval, _Pdest, ForwardDequeIterator(_Src));
  }

  internal static unsafe void AssignNode(NativeSwapHelperA* _Alval, DequeNode* _Pdest, DequeNode* _Src)
  {
    ConstructDequeNode(_Alval, _Pdest, ForwardDequeNode(_Src));
  }

  internal static unsafe void AssignItem(NativeCopyHelperA* _Alval, SlidPair* _Pdest, SlidPair* _Src)
  {
    ConstructSlidPair(_Alval, _Pdest, ForwardSlidPairValue(_Src));
  }

  internal static unsafe MapRange* ForwardTbPointer(MapRange* _Arg)
  {
    return _Arg;
  }

  internal static unsafe TreeIterator* ForwardCfPointer(TreeIterator* _Arg)
  {
    return _Arg;
  }

  /// <summary>
  /// Copies a pair of two 4-byte fields, at offsets 0 and 4 of the source, into self through
  /// InitUintPair. The other Assign*Pair methods use the same pattern with their own field types.
  /// </summary>
  internal static unsafe SetBound* AssignUintPair(SetBound* self, SetBound* _Right)
  {
    InitUintPair((UintPair*) self, ForwardUintPointer((uint*) _Right), ForwardUintValue((uint*) ((byte*) _Right + 4)));
    return self;
  }

  /// <summary>
  /// In this pair the string occupies the first 12 bytes, so the uint is read from offset 12, not
  /// offset 4 as in the other pairs.
  /// </summary>
  internal static unsafe SetIterator* AssignStringPair(SetIterator* self, SetIterator* _Right)
  {
    InitStringUintPair((SetNode*) self, ForwardStringPointer((CiString*) _Right), ForwardUintValue((uint*) ((byte*) _Right + 12)));
    return self;
  }

  internal static unsafe DequeIterator* AssignCacheEntryPair(DequeIterator* self, DequeIterator* _Right)
  {
    InitUintCachePair((UintCachePair*) self, ForwardUintPointer((uint*) _Right), ForwardCacheRecPointer((CACHEREC**) ((byte*) _Right + 4)));
    return self;
  }

  internal static unsafe DequeNode* AssignCacheRecPair(DequeNode* self, DequeNode* _Right)
  {
    InitCacheUintPair((CacheUintPair*) self, ForwardCacheRecPointerAlt((CACHEREC**) _Right), ForwardUintValue((uint*) ((byte*) _Right + 4)));
    return self;
  }

  internal static unsafe SlidPair* AssignSlidPair(SlidPair* self, SlidPair* _Right)
  {
    InitUintSlidPair((UintSlidPair*) self, ForwardUintPointer((uint*) _Right), ForwardSlidPointer((_ALM_CLUSTER_SLID**) ((byte*) _Right + 4)));
    return self;
  }

  /// <summary>
  /// Writes the two values as 4-byte integers at offsets 0 and 4 and returns self. The other Init*
  /// methods share this layout, which assumes pointer fields are 4 bytes wide.
  /// </summary>
  internal static unsafe UintPair* InitUintPair(UintPair* self, uint* _Val1, uint* _Val2)
  {
    *(int*) self = *(int*) ForwardUintRef(_Val1);
    *(int*) ((byte*) self + 4) = *(int*) ForwardUintArg(_Val2);
    return self;
  }

  internal static unsafe UintCachePair* InitUintCachePair(UintCachePair* self, uint* _Val1, CACHEREC** _Val2)
  {
    *(int*) self = *(int*) ForwardUintRef(_Val1);
    *(int*) ((byte*) self + 4) = *(int*) ForwardCacheRecRef(_Val2);
    return self;
  }

  internal static unsafe CacheUintPair* InitCacheUintPair(CacheUintPair* self, CACHEREC** _Val1, uint* _Val2)
  {
    *(int*) self = *(int*) ForwardCacheRecRefAlt(_Val1);
    *(int*) ((byte*) self + 4) = *(int*) ForwardUintArg(_Val2);
    return self;
  }

  internal static unsafe UintSlidPair* InitUintSlidPair(UintSlidPair* self, uint* _Val1, _ALM_CLUSTER_SLID** _Val2)
  {
    *(int*) self = *(int*) ForwardUintRef(_Val1);
    *(int*) ((byte*) self + 4) = *(int*) ForwardSlidRef(_Val2);
    return self;
  }

  /// <summary>
  /// The Forward* helpers return their argument unchanged. The pair copy code routes every field
  /// through one of them.
  /// </summary>
  internal static unsafe uint* ForwardUintPointer(uint* _Arg)
  {
    return _Arg;
  }

  internal static unsafe CiString* ForwardStringPointer(CiString* _Arg)
  {
    return _Arg;
  }

  internal static unsafe CACHEREC** ForwardCacheRecPointer(CACHEREC** _Arg)
  {
    return _Arg;
  }

  internal static unsafe CACHEREC** ForwardCacheRecPointerAlt(CACHEREC** _Arg)
  {
    return _Arg;
  }

  internal static unsafe _ALM_CLUSTER_SLID** ForwardSlidPointer(_ALM_CLUSTER_SLID** _Arg)
  {
    return _Arg;
  }

  internal static unsafe uint* ForwardUintRef(uint* _Arg)
  {
    return _Arg;
  }

  internal static unsafe CiString* ForwardStringRef(CiString* _Arg)
  {
    return _Arg;
  }

  internal static unsafe CACHEREC** ForwardCacheRecRef(CACHEREC** _Arg)
  {
    return _Arg;
  }

  internal static unsafe CACHEREC** ForwardCacheRecRefAlt(CACHEREC** _Arg)
  {
    return _Arg;
  }

  internal static unsafe _ALM_CLUSTER_SLID** ForwardSlidRef(_ALM_CLUSTER_SLID** _Arg)
  {
    return _Arg;
  }

  internal static void EventSingleDelete()
  {
  }

  internal static void EventPageDelete(short hAn)
  {
  }

  /// <summary>
  /// Positions the control's alarm view on row offset and returns the format handle for that row,
  /// or -1 when alarms are disabled or unsupported. When the format is valid it is loaded from the
  /// view and, if a buffer of nonzero length is given, rendered into it. The font handle is written
  /// to *hFont only on the enabled path.
  /// </summary>
  internal static unsafe short AlarmViewListFormat(AlarmControlBlock* pCntl, short offset, sbyte* Buffer, uint length, short* hFont)
  {
    short hFormat = -1;
    if (AlarmDisableFlag == 0 && nAlarmSupport != 0)
    {
      // The short at control offset 261 is the view handle. MoveTo must run before GetCurrentRow,
      // because the row read is the view's current one.
      JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.MoveTo(*(short*) ((byte*) pCntl + 261), (int) offset);
      JaldeMex.Alarm.Client.Adaptor.AlarmData row = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.GetCurrentRow(*(short*) ((byte*) pCntl + 261));
      int categoryNumber;
      // A category of -1 in the control means "use each row's own category"; any other value
      // forces one category for every row.
      if (*(short*) ((byte*) pCntl + 11) == -1)
      {
        categoryNumber = row.Category;
      }
      else
      {
        categoryNumber = *(short*) ((byte*) pCntl + 11);
      }
      CATEGORY* category = GetCategory((short) categoryNumber);
      // The mode at offset 92 chooses the format: 10 takes the category's summary format, 15 its
      // SOE format, and any other mode its display format.
      switch (*(short*) ((byte*) pCntl + 92))
      {
        case 10:
          hFormat = CategoryGetSumFormat(category);
          *hFont = AlarmGetDspFont(category, row.nState);
          break;
        case 15:
          hFormat = CategoryGetSOEFormat(category);
          short soeFont;
          // In SOE mode a row carrying a comment number gets the enabled, off, acknowledged font
          // (category offset 4), whatever its alarm state.
          if (row.CommentNo > 0)
          {
            soeFont = CategoryGetDspFont(category, 0, 0, 1);
          }
          else
          {
            soeFont = AlarmGetDspFont(category, row.nState);
          }
          *hFont = soeFont;
          break;
        default:
          hFormat = CategoryGetDspFormat(category);
          *hFont = AlarmGetDspFont(category, row.nState);
          break;
      }
      // Format and font fixed on the control at offsets 7 and 9 override the category choice
      // unless they are -1.
      if (*(short*) ((byte*) pCntl + 7) != -1)
      {
        hFormat = *(short*) ((byte*) pCntl + 7);
      }
      if (*(short*) ((byte*) pCntl + 9) != -1)
      {
        *hFont = *(short*) ((byte*) pCntl + 9);
      }
      if (FmtValid(hFormat) != 0)
      {
        AlarmViewToFmt(hFormat, *(short*) ((byte*) pCntl + 261));
        if (Buffer != null && length > 0u)
        {
          FmtToStr(hFormat, Buffer, length);
        }
      }
    }
    return hFormat;
  }

  /// <summary>
  /// Turns a packed alarm state into the three flags CategoryGetDspFont needs. Example: State 3077
  /// has bits 1024 and 2048 set, so it becomes 3072 | 1 = 3073. Bit 256 is clear, so acknowledged
  /// is 1. Bit 512 is clear and the state is not negative, so disabled is 0. The low six bits give
  /// on = 1, so the font comes from category offset 8.
  /// </summary>
  internal static unsafe short AlarmGetDspFont(CATEGORY* pCategory, short State)
  {
    // With bit 1024 set, the low six state bits are cleared and become 1 only when bit 2048 is
    // also set. The higher bits, including 256 and 512, are kept.
    if ((State & 1024) != 0)
    {
      int adjusted;
      if ((State & 2048) != 0)
      {
        adjusted = State & -64 | 1;
      }
      else
      {
        adjusted = State & -64;
      }
      State = (short) adjusted;
    }
    int disabled;
    byte acknowledged;
    if ((State & 256) == 0)
    {
      acknowledged = 1;
    }
    else
    {
      acknowledged = 0;
    }
    // A negative state, meaning the sign bit is set, counts as disabled just like bit 512.
    if ((State & 512) == 0 && State >= 0)
    {
      disabled = 0;
    }
    else
    {
      disabled = 1;
    }
    // The low six bits are passed as the on flag, and CategoryGetDspFont tests them only for
    // nonzero. For example, 5 and 1 choose the same font.
    return CategoryGetDspFont(pCategory, (byte) disabled, (byte) (State & 63), acknowledged);
  }

  /// <summary>
  /// Unlike AlarmGetDspFont, an event takes its on and acknowledged flags from the event record:
  /// the int at offset 48 (zero means on) and the int at offset 56 (nonzero means acknowledged).
  /// The state contributes only bit 512, for disabled.
  /// </summary>
  internal static unsafe short EventGetDspFont(_EVENT* pEvent, CATEGORY* pCategory, short State)
  {
    if ((State & 1024) != 0)
    {
      int adjusted;
      if ((State & 2048) != 0)
      {
        adjusted = State & -64 | 1;
      }
      else
      {
        adjusted = State & -64;
      }
      State = (short) adjusted;
    }
    int disabled;
    byte on, acknowledged;
    if (*(int*) ((byte*) pEvent + 56) != 0)
    {
      acknowledged = 1;
    }
    else
    {
      acknowledged = 0;
    }
    if (*(int*) ((byte*) pEvent + 48) == 0)
    {
      on = 1;
    }
    else
    {
      on = 0;
    }
    if ((State & 512) != 0)
    {
      disabled = 1;
    }
    else
    {
      disabled = 0;
    }
    return CategoryGetDspFont(pCategory, (byte) disabled, on, acknowledged);
  }

  /// <summary>
  /// Picks one of five font slots stored as shorts in the category record: 10 for disabled; 8 for
  /// on and acknowledged; 6 for on and unacknowledged; 4 for off and acknowledged; 2 for off and
  /// unacknowledged. Disabled wins over both other flags.
  /// </summary>
  internal static unsafe short CategoryGetDspFont(CATEGORY* pCategory, byte bDisable, byte bOn, byte bAck)
  {
    short hFont = -1;
    short offFont, onFont;
    short hDspFont = -1;
    if (bDisable != 0)
    {
      hFont = *(short*) ((byte*) pCategory + 10);
    }
    else if (bOn != 0)
    {
      if (bAck != 0)
      {
        onFont = *(short*) ((byte*) pCategory + 8);
      }
      else
      {
        onFont = *(short*) ((byte*) pCategory + 6);
      }
      hFont = onFont;
    }
    else
    {
      if (bAck != 0)
      {
        offFont = *(short*) ((byte*) pCategory + 4);
      }
      else
      {
        offFont = *(short*) ((byte*) pCategory + 2);
      }
      hFont = offFont;
    }
    // A slot holding -1 means "no font", and -1 is returned without calling FontHndToDspHnd.
    if (hFont != -1)
    {
      hDspFont = FontHndToDspHnd(hFont);
    }
    return hDspFont;
  }

  /// <summary>
  /// Returns -1 when no category with this number exists in hCategory. FmtOpenAlarmSum and
  /// FmtOpenAlarmSOE do the same for the summary and SOE formats.
  /// </summary>
  internal static unsafe short FmtOpenAlarmDsp(short nCategory)
  {
    short hFormat;
    CATEGORY* category = FindCategory(hCategory, nCategory);
    if (category != null)
    {
      hFormat = CategoryGetDspFormat(category);
    }
    else
    {
      hFormat = -1;
    }
    return hFormat;
  }

  internal static unsafe short FmtOpenAlarmSum(short nCategory)
  {
    short hFormat;
    CATEGORY* category = FindCategory(hCategory, nCategory);
    if (category != null)
    {
      hFormat = CategoryGetSumFormat(category);
    }
    else
    {
      hFormat = -1;
    }
    return hFormat;
  }

  internal static unsafe short FmtOpenAlarmSOE(short nCategory)
  {
    short hFormat;
    CATEGORY* category = FindCategory(hCategory, nCategory);
    if (category != null)
    {
      hFormat = CategoryGetSOEFormat(category);
    }
    else
    {
      hFormat = -1;
    }
    return hFormat;
  }

  /// <summary>
  /// Fills an 18-byte ALM_SET and sends it on the cluster's alarm transaction with message 61: the
  /// user at offset 0, Type at 8 and the delay as a double at 10. Failures are reported through
  /// UsrErrTrap, not returned: 281 when the cluster has no alarm transaction handle, 274 for a
  /// negative delay.
  /// </summary>
  internal static unsafe void AlarmSetDelay(short hCluster, ALM_SET* pSet, short Type, sbyte* Value)
  {
    short error = 0;
    int delay;
    short hTran = ClusterGetClientTranHnd(hCluster, ClusterServiceType.Alarm);
    if (hTran != -1)
    {
      *(short*) pSet = ClientGetUser();
      *(short*) ((byte*) pSet + 8) = Type;
      // An empty string means a delay of 0. Otherwise atol parses the leading number, so "30"
      // sends 30.0.
      if (strlen(Value) != 0u)
      {
        delay = atol(Value);
      }
      else
      {
        delay = 0;
      }
      *(double*) ((byte*) pSet + 10) = (double) delay;
      // A negative value such as "-5" is rejected here, and nothing is written.
      if (*(double*) ((byte*) pSet + 10) < 0)
      {
        error = 274;
      }
      else
      {
        TranWrite(hTran, 61, (void*) pSet, 18, null);
      }
    }
    else
    {
      error = 281;
    }
    if (error != 0)
    {
      UsrErrTrap(error, 0);
    }
  }

  /// <summary>
  /// Reads one delay value from the runtime database record of the alarm. The alarm kind is the
  /// short at offset 20, and the record pointer is stored at offset 35. Digital-style kinds (0, 2
  /// and 8) accept only Type 0, and analog kinds (1 and 9) accept Types 1 to 5. Any other
  /// combination traps error 274 and returns -1.
  /// </summary>
  internal static unsafe int AlarmGetDelay(ALMRUNTIME* pAlarmRT, short Type)
  {
    int delay = -1;
    DIGALMRDB* digital;
    ANAALMRDB* analog;
    ADVALMRDB* advanced;
    TSDIGALMRDB* timeStampedDigital;
    TSANAALMRDB* timeStampedAnalog;
    switch (*(short*) ((byte*) pAlarmRT + 20))
    {
      case 0:
        if (Type == 0)
        {
          digital = *(DIGALMRDB**) ((byte*) pAlarmRT + 35);
          delay = *(int*) ((byte*) digital + 701);
        }
        else
        {
          UsrErrTrap(274, 0);
        }
        break;
      case 1:
        analog = *(ANAALMRDB**) ((byte*) pAlarmRT + 35);
        // The analog delays are 14 bytes apart, starting at 715. Type 3, for example, reads offset
        // 715 + 2 * 14 = 743. The time-stamped analog record below uses the same spacing starting
        // at 708.
        switch (Type)
        {
          case 1:
            delay = *(int*) ((byte*) analog + 715);
            break;
          case 2:
            delay = *(int*) ((byte*) analog + 729);
            break;
          case 3:
            delay = *(int*) ((byte*) analog + 743);
            break;
          case 4:
            delay = *(int*) ((byte*) analog + 757);
            break;
          case 5:
            delay = *(int*) ((byte*) analog + 771);
            break;
          default:
            UsrErrTrap(274, 0);
            break;
        }
        break;
      case 2:
        if (Type == 0)
        {
          advanced = *(ADVALMRDB**) ((byte*) pAlarmRT + 35);
          delay = *(int*) ((byte*) advanced + 699);
        }
        else
        {
          UsrErrTrap(274, 0);
        }
        break;
      case 8:
        if (Type == 0)
        {
          timeStampedDigital = *(TSDIGALMRDB**) ((byte*) pAlarmRT + 35);
          delay = *(int*) ((byte*) timeStampedDigital + 701);
        }
        else
        {
          UsrErrTrap(274, 0);
        }
        break;
      case 9:
        timeStampedAnalog = *(TSANAALMRDB**) ((byte*) pAlarmRT + 35);
        switch (Type)
        {
          case 1:
            delay = *(int*) ((byte*) timeStampedAnalog + 708);
            break;
          case 2:
            delay = *(int*) ((byte*) timeStampedAnalog + 722);
            break;
          case 3:
            delay = *(int*) ((byte*) timeStampedAnalog + 736);
            break;
          case 4:
            delay = *(int*) ((byte*) timeStampedAnalog + 750);
            break;
          case 5:
            delay = *(int*) ((byte*) timeStampedAnalog + 764);
            break;
          default:
            UsrErrTrap(274, 0);
            break;
        }
        break;
      default:
        UsrErrTrap(274, 0);
        break;
    }
    return delay;
  }

  /// <summary>
  /// Sends one 12-byte request per CLID entry. Entries are 6 bytes long, with a 4-byte ID at offset
  /// 0 and a 2-byte value at offset 4. An entry whose ID resolves to no SLID is skipped without an
  /// error.
  /// </summary>
  internal static unsafe void AlmSendSLIDMsg(short nMessage, short nCount, CLID_V* pCLIDs)
  {
    for (short i = 0; i < nCount; i++)
    {
      _ALM_CLUSTER_SLID* slid = AlarmGetSLID(*(uint*) ((byte*) pCLIDs + i * 6));
      if (slid != null)
      {
        // The request is built in the shared ItchBuf and overwritten for every entry, so each
        // TranWrite must finish with the buffer before the next iteration changes it.
        ALM_REQ* request = (ALM_REQ*) ItchBuf;
        *(short*) request = 0;
        *(short*) ((byte*) request + 2) = ClientGetUser();
        short hCluster = *(short*) slid;
        *(int*) ((byte*) request + 6) = *(int*) ((byte*) slid + 2);
        *(ushort*) ((byte*) request + 10) = *(ushort*) ((byte*) pCLIDs + i * 6 + 4);
        *(short*) ((byte*) request + 4) = 1;
        short hTran = ClusterGetClientTranHnd(hCluster, ClusterServiceType.Alarm);
        TranWrite(hTran, nMessage, (void*) request, 12, null);
      }
    }
  }

  /// <summary>
  /// Only control modes 1 to 4 and 10 to 12 go out as SLID messages; modes 5 to 7, 9, 13 and 14 go
  /// to AlmHardRidMsg. Any other mode, including 0, sends nothing and returns 0.
  /// </summary>
  internal static unsafe short RouteCntlMessage(AlarmControlBlock* pCntl, short nMessage, short nCount, CLID_V* pCLIDs)
  {
    short error = 0;
    switch (*(short*) ((byte*) pCntl + 92))
    {
      case 1:
      case 2:
      case 3:
      case 4:
      case 10:
      case 11:
      case 12:
        // The view-only client check comes before the view-only licence check, so a view-only
        // client gets 514 even when it holds a view-only licence.
        if (ClientGetViewOnly() != 0)
        {
          error = 514;
        }
        else if (bViewOnlyClientLic == 0)
        {
          AlmSendSLIDMsg(nMessage, nCount, pCLIDs);
        }
        else
        {
          error = 317;
        }
        break;
      case 5:
      case 6:
      case 7:
      case 9:
      case 13:
      case 14:
        error = AlmHardRidMsg(nMessage, nCount, pCLIDs);
        break;
    }
    return error;
  }

  /// <summary>
  /// Sends message 33, 34 or 35 through the adaptor's AcknowledgeRows, DisableRows or EnableRows
  /// for count rows starting at index. The checks run in order: view-only client (514), view-only
  /// licence (317), alarms disabled or unsupported (284), then no code block available (282).
  /// </summary>
  internal static short SendRowsMessage(short nMessage, short viewHandle, int index, int count)
  {
    short error = 0;
    if (ClientGetViewOnly() != 0)
    {
      error = 514;
    }
    else if (bViewOnlyClientLic != 0)
    {
      error = 317;
    }
    else if (AlarmDisableFlag == 0 && nAlarmSupport != 0)
    {
      short hCode = CodeBlock();
      if (hCode != -1)
      {
        bool sent = false;
        switch (nMessage)
        {
          case 33:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.AcknowledgeRows(viewHandle, index, count, hCode);
            break;
          case 34:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.DisableRows(viewHandle, index, count, hCode);
            break;
          case 35:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.EnableRows(viewHandle, index, count, hCode);
            break;
        }
        // When the adaptor did not take the request, and also for any message other than 33 to 35,
        // the code block is handed back with CodeReady and 537 is returned. On success it is left
        // with the adaptor.
        if (sent)
        {
          error = 0;
        }
        else
        {
          CodeReady(hCode);
          error = 537;
        }
      }
      else
      {
        error = 282;
      }
    }
    else
    {
      error = 284;
    }
    return error;
  }

  /// <summary>
  /// Applies a message to one alarm entry on the current page. hAn 0 or -1 means the entry under
  /// the cursor, numbered one above DspCursorWhere. When no control owns hAn, or the row falls
  /// outside the control, nothing is sent and 0 is returned.
  /// </summary>
  internal static unsafe short AlmSingleMsg(short hAn, short nMessage)
  {
    short error = 0;
    if (hAn == 0 || hAn == -1)
    {
      hAn = (short) (DspCursorWhere(UserInstWnd) + 1);
    }
    short hWnd = UserInstWnd;
    AlarmControlBlock* cntl = cbFind(hWnd, ((sbyte*) PageHndToPtr(hWnd) + 1), hAn);
    if (cntl != null)
    {
      // Rows are counted from the control's first entry number at offset 3. For example, a control
      // starting at 20 with hAn 23 gives row 3, which must also be below the short at offset 78.
      short row = (short) (hAn - *(short*) ((byte*) cntl + 3));
      if (0 <= row && row < *(short*) ((byte*) cntl + 78))
      {
        // Controls with a view handle handle 33 and 34 through the adaptor only in modes 0 to 2,
        // 4, 11 and 12, and 35 only in mode 3; other modes return 274. Controls without a view
        // handle take any message through RouteCntlMessage, using the row's 6-byte entry in the
        // CLID array at offset 97.
        if (*(short*) ((byte*) cntl + 261) != -1)
        {
          switch (nMessage)
          {
            case 33:
              switch (*(short*) ((byte*) cntl + 92))
              {
                case 0:
                case 1:
                case 2:
                case 4:
                case 11:
                case 12:
                  error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), row, 1);
                  break;
                default:
                  error = 274;
                  break;
              }
              break;
            case 34:
              switch (*(short*) ((byte*) cntl + 92))
              {
                case 0:
                case 1:
                case 2:
                case 4:
                case 11:
                case 12:
                  error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), row, 1);
                  break;
                default:
                  error = 274;
                  break;
              }
              break;
            case 35:
              if (*(short*) ((byte*) cntl + 92) == 3)
              {
                error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), row, 1);
              }
              else
              {
                error = 274;
              }
              break;
            default:
              error = RouteCntlMessage(cntl, nMessage, 1, (CLID_V*) (*(byte**) ((byte*) cntl + 97) + row * 6));
              break;
          }
        }
        else
        {
          error = RouteCntlMessage(cntl, nMessage, 1, (CLID_V*) (*(byte**) ((byte*) cntl + 97) + row * 6));
        }
      }
    }
    return error;
  }

  /// <summary>
  /// Applies a message to every alarm entry of one control. The entry count is the short at offset
  /// 80, and it is also passed as the adaptor row count starting from row 0. hAn -1 instead walks
  /// all control blocks and applies the message to each control on the current window and page.
  /// </summary>
  internal static unsafe short AlmPageMsg(short hAn, short nMessage)
  {
    AlarmControlBlock* cntl;
    short error = 0;
    sbyte* pageName;
    if (hAn == -1)
    {
      pageName = ((sbyte*) PageHndToPtr(UserInstWnd) + 1);
      short count = *(short*) ((byte*) TblGetTable() + _hControlBlock * 67 + 33);
      for (short i = 0; i < count; i++)
      {
        // Control blocks are 522 bytes apart. The first byte marks a block in use, and the count
        // comes from the control-block table entry.
        if (_ControlBlock != null && *(byte*) ((byte*) _ControlBlock + i * 522) == 1)
        {
          if (TblGetTable() != null && _ControlBlock != null && 0 <= _hControlBlock && 0 <= i && i < *(short*) ((byte*) TblGetTable() + _hControlBlock * 67 + 33) && *(byte*) ((byte*) _ControlBlock + i * 522) != 0)
          {
            cntl = (AlarmControlBlock*) ((byte*) _ControlBlock + i * 522);
          }
          else
          {
            cntl = null;
          }
          // A control matches when its window is the current one, its byte at offset 94 is zero
          // and its page name at offset 13 equals the current page name, ignoring case.
          if (*(short*) ((byte*) cntl + 1) == UserInstWnd && *(byte*) ((byte*) cntl + 94) == 0 && stricmp(((sbyte*) cntl + 13), pageName) == 0)
          {
            if (*(short*) ((byte*) cntl + 261) != -1)
            {
              // In this loop, modes that do not accept the message are skipped without setting
              // 274, unlike the single-control path below.
              switch (nMessage)
              {
                case 33:
                  switch (*(short*) ((byte*) cntl + 92))
                  {
                    case 0:
                    case 1:
                    case 2:
                    case 4:
                    case 11:
                    case 12:
                      error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), 0, *(short*) ((byte*) cntl + 80));
                      break;
                  }
                  break;
                case 34:
                  switch (*(short*) ((byte*) cntl + 92))
                  {
                    case 0:
                    case 1:
                    case 2:
                    case 4:
                    case 11:
                    case 12:
                      error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), 0, *(short*) ((byte*) cntl + 80));
                      break;
                  }
                  break;
                case 35:
                  if (*(short*) ((byte*) cntl + 92) == 3)
                  {
                    error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), 0, *(short*) ((byte*) cntl + 80));
                  }
                  break;
                default:
                  error = RouteCntlMessage(cntl, nMessage, *(short*) ((byte*) cntl + 80), *(CLID_V**) ((byte*) cntl + 97));
                  break;
              }
            }
            else
            {
              error = RouteCntlMessage(cntl, nMessage, *(short*) ((byte*) cntl + 80), *(CLID_V**) ((byte*) cntl + 97));
            }
          }
        }
      }
      // Each send overwrites error, so only the result from the last control that was sent a
      // message is returned.
      return error;
    }
    // As in AlmSingleMsg, hAn 0 selects the entry under the cursor; cbFind then locates the
    // control holding it.
    if (hAn == 0)
    {
      hAn = (short) (DspCursorWhere(UserInstWnd) + 1);
    }
    pageName = ((sbyte*) PageHndToPtr(UserInstWnd) + 1);
    cntl = cbFind(UserInstWnd, pageName, hAn);
    if (cntl != null)
    {
      if (*(short*) ((byte*) cntl + 261) != -1)
      {
        switch (nMessage)
        {
          case 33:
            switch (*(short*) ((byte*) cntl + 92))
            {
              case 0:
              case 1:
              case 2:
              case 4:
              case 11:
              case 12:
                error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), 0, *(short*) ((byte*) cntl + 80));
                break;
              default:
                error = 274;
                break;
            }
            break;
          case 34:
            switch (*(short*) ((byte*) cntl + 92))
            {
              case 0:
              case 1:
              case 2:
              case 4:
              case 11:
              case 12:
                error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), 0, *(short*) ((byte*) cntl + 80));
                break;
              default:
                error = 274;
                break;
            }
            break;
          case 35:
            if (*(short*) ((byte*) cntl + 92) == 3)
            {
              error = SendRowsMessage(nMessage, *(short*) ((byte*) cntl + 261), 0, *(short*) ((byte*) cntl + 80));
            }
            else
            {
              error = 274;
            }
            break;
          default:
            error = RouteCntlMessage(cntl, nMessage, *(short*) ((byte*) cntl + 80), *(CLID_V**) ((byte*) cntl + 97));
            break;
        }
      }
      else
      {
        error = RouteCntlMessage(cntl, nMessage, *(short*) ((byte*) cntl + 80), *(CLID_V**) ((byte*) cntl + 97));
      }
    }
    return error;
  }

  /// <summary>
  /// Follows the same order of checks and code-block handoff as SendRowsMessage, but has no
  /// alarm-disabled check. It uses AcknowledgeCategory, DisableCategory or EnableCategory for 33,
  /// 34 and 35.
  /// </summary>
  internal static short SendCategoryMessage(short nMessage, string cluster, System.Collections.Generic.List<int> categoryList)
  {
    short error = 0;
    if (ClientGetViewOnly() != 0)
    {
      error = 514;
    }
    else if (bViewOnlyClientLic != 0)
    {
      error = 317;
    }
    else
    {
      short hCode = CodeBlock();
      if (hCode != -1)
      {
        bool sent = false;
        switch (nMessage)
        {
          case 33:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.AcknowledgeCategory(cluster, categoryList, hCode);
            break;
          case 34:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.DisableCategory(cluster, categoryList, hCode);
            break;
          case 35:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.EnableCategory(cluster, categoryList, hCode);
            break;
        }
        if (sent)
        {
          error = 0;
        }
        else
        {
          CodeReady(hCode);
          error = 537;
        }
      }
      else
      {
        error = 282;
      }
    }
    return error;
  }

  /// <summary>
  /// Splits a group into hardware alarms (member 255) and ordinary categories, then sends the
  /// message to each side. Example: group {0, 255} with message 56 sets hasCategories through
  /// member 0. The message becomes 57, nothing goes to the adaptor, and hardware is sent 57. The
  /// group {255} alone sends 56 to hardware.
  /// </summary>
  internal static unsafe short AlmQueryCatMsg(short hCluster, short hGroup, short nMessage)
  {
    short category;
    short error = 0;
    byte hasHardware = 0;
    byte hasCategories = 0;
    string clusterName = new string(ClusterGetName(hCluster));
    System.Collections.Generic.List<int> categories = new System.Collections.Generic.List<int>();
    category = GrpFirst(hGroup);
    if (category != -1)
    {
      do
      {
        if (category == 255)
        {
          hasHardware = 1;
        }
        else
        {
          hasCategories = 1;
          // Category 0 counts as a category for the routing below but is not added to the list, so
          // the adaptor can receive an empty list.
          if (category != 0)
          {
            categories.Add((int) category);
          }
        }
        category = GrpNext(hGroup);
      }
      while (category != -1);
    }
    if (hasCategories != 0)
    {
      if (nMessage >= 33 && nMessage <= 35)
      {
        error = SendCategoryMessage(nMessage, clusterName, categories);
      }
      else if (nMessage == 56)
      {
        // Message 56 is not sent to the adaptor for categories; it only becomes 57 for the
        // hardware step.
        nMessage = 57;
      }
      else
      {
        error = 274;
      }
    }
    if (hasHardware != 0)
    {
      // Hardware alarms accept only messages 33 to 35 and 56, or 57 when it came from 56 above. They
      // are not sent when an earlier step failed or hardware alarms are disabled.
      if (nMessage < 33 || (nMessage > 35 && nMessage != 56 && !(nMessage == 57 && hasCategories != 0)))
      {
        error = 274;
      }
      if (error == 0 && AlarmHardDisableFlag == 0)
      {
        AlmHardMsg(nMessage);
      }
    }
    return error;
  }

  /// <summary>
  /// Matches SendCategoryMessage but calls the adaptor's priority methods: AcknowledgePriority,
  /// DisablePriority or EnablePriority.
  /// </summary>
  internal static short SendPriorityMessage(short nMessage, string cluster, System.Collections.Generic.List<int> priorityList)
  {
    short error = 0;
    if (ClientGetViewOnly() != 0)
    {
      error = 514;
    }
    else if (bViewOnlyClientLic != 0)
    {
      error = 317;
    }
    else
    {
      short hCode = CodeBlock();
      if (hCode != -1)
      {
        bool sent = false;
        switch (nMessage)
        {
          case 33:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.AcknowledgePriority(cluster, priorityList, hCode);
            break;
          case 34:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.DisablePriority(cluster, priorityList, hCode);
            break;
          case 35:
            sent = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.EnablePriority(cluster, priorityList, hCode);
            break;
        }
        if (sent)
        {
          error = 0;
        }
        else
        {
          CodeReady(hCode);
          error = 537;
        }
      }
      else
      {
        error = 282;
      }
    }
    return error;
  }

  /// <summary>
  /// Sends messages 33 to 35 through the adaptor as a priority list. Message 56 goes instead as a
  /// raw request on the cluster's alarm transaction, and any other message returns 274.
  /// </summary>
  internal static unsafe short AlmQueryPriMsg(short hCluster, short hGroup, short nMessage)
  {
    short error = 0;
    RID_REQ* request;
    short priority;
    short hTran;
    string clusterName = new string(ClusterGetName(hCluster));
    System.Collections.Generic.List<int> priorities = new System.Collections.Generic.List<int>();
    bool sentThroughAdaptor = false;
    // hGroup 0 leaves the list empty. A value that is not a valid group handle is treated as a
    // single priority number and added as it stands.
    if (hGroup != 0)
    {
      if (GrpValid(hGroup) != 0)
      {
        priority = GrpFirst(hGroup);
        if (priority != -1)
        {
          do
          {
            priorities.Add((int) priority);
            priority = GrpNext(hGroup);
          }
          while (priority != -1);
        }
      }
      else
      {
        priorities.Add((int) hGroup);
      }
    }
    if (nMessage >= 33 && nMessage <= 35)
    {
      error = SendPriorityMessage(nMessage, clusterName, priorities);
      sentThroughAdaptor = true;
    }
    else if (nMessage != 56)
    {
      error = 274;
    }
    // When the message went through the adaptor, its result is returned, and the raw request is
    // not also sent.
    if (error == 0 && !sentThroughAdaptor)
    {
      // The buffer is 6217 bytes: a 73-byte header, whose last byte starts the group string at
      // offset 72, plus room for a 6144-byte string. The header is zeroed before fields are set,
      // so unset fields go out as zero.
      request = (RID_REQ*) StackGet(6217);
      memset((void*) request, 0, 73u);
      // The group's members are written as a 32-byte bit array starting at offset 40.
      GrpSetBitArray(hGroup, (byte*) request + 40, 32, 1);
      if (ClientGetViewOnly() != 0)
      {
        error = 514;
      }
      else if (bViewOnlyClientLic == 0)
      {
        if (hCluster != -1)
        {
          hTran = ClusterGetClientTranHnd(hCluster, ClusterServiceType.Alarm);
          if (hTran != -1)
          {
            *(short*) ((byte*) request + 34) = ClientGetUser();
            UsrGrpToStrLength(hGroup, (sbyte*) request + 72, 6144);
            // The length sent is the 73-byte header plus the string length. The string starts at
            // byte 72, so this includes its terminator; for example, a 5-character string sends 78
            // bytes.
            TranWrite(hTran, nMessage, (void*) request, (int) strlen((sbyte*) request + 72) + 73, null);
          }
          else
          {
            error = 281;
          }
        }
        else
        {
          error = 402;
        }
      }
      else
      {
        error = 317;
      }
      // The stack buffer is returned on every path once it has been taken, including the error
      // paths.
      StackPut((void*) request);
    }
    return error;
  }

  /// <summary>
  /// Wraps the lower-bound node in an iterator. No equality check is made, so a caller looking for
  /// an exact key must compare the node's key itself.
  /// </summary>
  internal static unsafe TreeIterator* LocateTreeEntry(TreeMap* self, TreeIterator* result, uint* _Keyval)
  {
    MakeIterator(result, FindLowerBound(self, _Keyval), (TreeContainer*) self);
    return result;
  }

  /// <summary>
  /// Performs a standard lower-bound search. Starting from the root, it goes right past smaller
  /// keys and remembers each node that is not smaller before going left. It returns the first node
  /// whose key is not less than _Keyval, or the head stored at offset 4 when there is none. With
  /// keys 3, 5 and 8, a search for 6 returns 8, and a search for 9 returns the head.
  /// </summary>
  internal static unsafe TreeTypes._Node* FindLowerBound(TreeMap* self, uint* _Keyval)
  {
    TreeTypes._Node* node = *(TreeTypes._Node**) TreeRoot(self);
    TreeTypes._Node* bound = *(TreeTypes._Node**) ((byte*) self + 4);
    while (*TreeNodeIsNil(node) == 0)
    {
      if (IsLessThanKey((TreeComparer*) self, NodeKey(node), _Keyval))
      {
        node = *(TreeTypes._Node**) TreeNodeRight(node);
      }
      else
      {
        bound = node;
        node = *(TreeTypes._Node**) CastToLinkSlot(node);
      }
    }
    return bound;
  }

  /// <summary>
  /// The first record is the one after record -1, so this is simply UsrAlarmQueryNextRec starting
  /// from -1 with the same filters.
  /// </summary>
  internal static unsafe int UsrAlarmQueryFirstRec(short hGroup, short type, short hArea, short nQuery, sbyte* sCluster)
  {
    return UsrAlarmQueryNextRec(-1, hGroup, type, hArea, nQuery, sCluster);
  }
}
