/*
 * Implements the user alarm commands. They set thresholds, priorities and queries on the alarm
 * display under the cursor, add event comments, dispatch alarm messages, manage named filters and
 * filter-edit sessions, and sweep posted change notifications. Many commands first check the
 * view-only and view-only-licence flags, then AlarmDisableFlag and nAlarmSupport. Only then do
 * they find the control block with cbFind, using UserInstWnd and the animation number from
 * DspCursorWhere plus one. A control-block handle at byte 261 other than -1 sends row work through
 * LegacyAdaptor.Instance; otherwise the older Alarm* routines are used. Status codes are returned
 * as shorts. String results share the StrReg buffer, so each such call overwrites the previous
 * result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;

internal partial class Module1
{
    /// <summary>
    /// Wraps the page handle and event number into a handle-event pair and passes it to the
    /// LegacyAdaptor singleton; nothing is returned to the caller.
    /// </summary>
    internal static void AlarmClientObserverOfInternalEvents(short hPage, short nEvent)
    {
        LegacyAdaptor.Instance.OnInternalEventObserved(CreateHandleEventPair(hPage, nEvent));
    }

    /// <summary>
    /// Shows help for the alarm display at the cursor. The animation number is DspCursorWhere plus
    /// one, so a cursor result of 4 targets animation 5. Returns 0 with no action when cbFind finds
    /// no block, 274 when no user page is set, and 284 when alarms are disabled or unsupported.
    /// UsrErrTrap is called with every result, including 0.
    /// </summary>
    internal static unsafe short UsrAlarmHelp()
    {
        short Ret = 0;
        AlarmControlBlock* pCb;
        short index;

        if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if (-1 != (int)UserInstWnd)
            {
                index = (short)(DspCursorWhere(UserInstWnd) + 1);
                // The page-table pointer is advanced by one byte before cbFind; every cbFind call
                // in this file uses the same adjustment.
                pCb = cbFind(UserInstWnd, (sbyte*)PageHndToPtr(UserInstWnd) + 1, index);

                if (null != pCb)
                    AlarmDisplayHelp(pCb, index);
            }
            else
            {
                Ret = (int)274; //ERR_ALM_PARAM
            }
        }
        else
        {
            Ret = (int)284; //ERR_ALM_DISABLE
        }

        UsrErrTrap(Ret, 0);
        return Ret;
    }

    /// <summary>
    /// Builds a dotted name from the row's tag and a suffix chosen by Type, in the same 0 to 6
    /// order as GetThresholdValue: tag PUMP1 with Type 1 gives PUMP1.HIGH. Any other Type returns
    /// an empty builder, not null. data.Tag is read for every Type in range, so data must not be
    /// null then.
    /// </summary>
    internal static StringBuilder FormatThresholdName(short Type, AlarmData data)
    {
        StringBuilder Ret = null;
        Ret = new StringBuilder();
        switch (Type)
        {
            case 0:
                Ret.AppendFormat("{0}.{1}", data.Tag, "HIGHHIGH");
                break;
            case 1:
                Ret.AppendFormat("{0}.{1}", data.Tag, "HIGH");
                break;
            case 2:
                Ret.AppendFormat("{0}.{1}", data.Tag, "LOW");
                break;
            case 3:
                Ret.AppendFormat("{0}.{1}", data.Tag, "LOWLOW");
                break;
            case 4:
                Ret.AppendFormat("{0}.{1}", data.Tag, "DEADBAND");
                break;
            case 5:
                Ret.AppendFormat("{0}.{1}", data.Tag, "DEVIATION");
                break;
            case 6:
                Ret.AppendFormat("{0}.{1}", data.Tag, "RATE");
                break;
        }
        return Ret;
    }

    /// <summary>
    /// Sets one threshold, with Type 0 to 6 in FormatThresholdName order, on the alarm row under
    /// the cursor. The permission checks come before the enable check, so a view-only client gets
    /// 514 even when alarms are disabled. Type outside 0..6, or no user page, gives 274. A missing
    /// control block, or a cursor outside the block's rows, leaves Ret at 0 without changing
    /// anything.
    /// </summary>
    internal static unsafe short UsrAlarmSetThreshold(short Type, sbyte* Value)
    {
        short Ret = 0;
        AlarmControlBlock* pCb;
        short An, Offset;


        AlarmData data = null;

        if (ClientGetViewOnly() != 0)
        {
            Ret = (int)514;  //ERR_ALM_VIEW     security error
        }
        else if (bViewOnlyClientLic != 0)
        {
            Ret = (int)317; //ERR_ALM_VIEWLIC Viewonly license error
        }
        else if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if ((-1 != (int)UserInstWnd) && (Type >= 0 && Type <= 6))
            {
                An = (short)(DspCursorWhere(UserInstWnd) + 1);
                pCb = cbFind(UserInstWnd, (sbyte*)PageHndToPtr(UserInstWnd) + 1, An);

                if (null != pCb)
                {
                    // Offset is the row within the control block: the animation number minus the
                    // block's offset field. A block offset of 10 and an animation of 12 give
                    // Offset 2, which must lie in 0..nRecords-1 to name a displayed row.
                    Offset = (short)(An - (*(short*)(&((byte*)pCb)[3]))); //pCb->offset

                    if (0 <= Offset && Offset < (*(short*)(&((byte*)pCb)[78]))) //pCb->nRecords
                    {
                        // For adaptor-backed rows, the adaptor is moved to an absolute row: the
                        // int at byte 84 of the block plus Offset. The current row is read there,
                        // and SetThresholdValue applies Value to it. Blocks whose handle is -1 go
                        // through AlarmSetThreshold with the animation number instead.
                        if ((-1) != (int)(*(short*)(&((byte*)pCb)[261])))  //pCb->hAlarm64.LegacyAdaptor
                        {
                            LegacyAdaptor.Instance.MoveTo((*(short*)(&((byte*)pCb)[261])), ((*(int*)(&((byte*)pCb)[84])))+(Offset));
                            data = LegacyAdaptor.Instance.GetCurrentRow((*(short*)(&((byte*)pCb)[261])));
                            SetThresholdValue(Type, Value, data);
                        }
                        else
                        {
                            AlarmSetThreshold(pCb, An, Type, Value);
                        }
                    }
                }
            }
            else
            {
                Ret = (int)274; //ERR_ALM_PARAM
            }
        }
        else
        {
            Ret = (int)284; //ERR_ALM_DISABLE
        }

        UsrErrTrap(Ret, 0);
        return Ret;
    }
    /// <summary>
    /// Builds the delay name for Type: 0 gives tag.DELAY, the single delay that GetAlarmDelay
    /// accepts for digital and advanced rows, and 1 to 5 give the analog HH, H, L, LL and DEV
    /// delays. Type 3 for tag T1 gives T1.LDELAY; other values give an empty builder.
    /// </summary>
    internal static StringBuilder FormatDelayName(short Type, AlarmData data)
    {
        StringBuilder Ret = null;
        Ret = new StringBuilder();
        switch (Type)
        {
            case 0:
                Ret.AppendFormat("{0}.{1}", data.Tag, "DELAY");
                break;
            case 1:
                Ret.AppendFormat("{0}.{1}", data.Tag, "HHDELAY");
                break;
            case 2:
                Ret.AppendFormat("{0}.{1}", data.Tag, "HDELAY");
                break;
            case 3:
                Ret.AppendFormat("{0}.{1}", data.Tag, "LDELAY");
                break;
            case 4:
                Ret.AppendFormat("{0}.{1}", data.Tag, "LLDELAY");
                break;
            case 5:
                Ret.AppendFormat("{0}.{1}", data.Tag, "DEVDELAY");
                break;

        }
        return Ret;
    }

    /// <summary>
    /// Picks the delay by data.TypeNum first. TypeNum 0 and 8 accept only Type 0 and read
    /// DigitalAlarmData; 1 and 9 accept Types 1 to 5 from AnalogAlarmData; 2 accepts only Type 0
    /// from AdvancedAlarmData. Any other combination traps 274 and returns -1, so TypeNum 1 with
    /// Type 0 gives -1. A row whose runtime class differs from what TypeNum selects makes the cast
    /// throw InvalidCastException.
    /// </summary>
    internal static int GetAlarmDelay(short Type, AlarmData data)
    {
        int Ret = -1;
        switch ((int)data.TypeNum)
        {
            case 0: // digital
            case 8:
                if (Type == 0)
                    Ret = ((DigitalAlarmData)data).Delay;
                else
                    UsrErrTrap(274, 0); //ERR_ALM_PARAM
                break;

            case 1: // analog
            case 9:
                {
                    switch (Type)
                    {
                        case 1:
                            Ret = ((AnalogAlarmData)data).HHDelay;
                            break;
                        case 2:
                            Ret = ((AnalogAlarmData)data).HDelay;
                            break;
                        case 3:
                            Ret = ((AnalogAlarmData)data).LDelay;
                            break;
                        case 4:
                            Ret = ((AnalogAlarmData)data).LLDelay;
                            break;
                        case 5:
                            Ret = ((AnalogAlarmData)data).DevDelay;
                            break;
                        default:
                            UsrErrTrap(274, 0); //ERR_ALM_PARAM
                            break;
                    }
                }
                break;
            case 2: // advanced
                if (Type == 0)
                    Ret = ((AdvancedAlarmData)data).Delay;
                else
                    UsrErrTrap(274, 0); //ERR_ALM_PARAM
                break;

            default:
                UsrErrTrap(274, 0); //ERR_ALM_PARAM
                break;
        }

        return Ret;
    }

    /// <summary>
    /// Returns the analog threshold for Type 0 to 6 in the order HighHigh, High, Low, LowLow,
    /// Deadband, Deviation, Rate, or -1 for any other Type. The cast to AnalogAlarmData happens
    /// before Type is examined, so a non-analog row throws even when Type is out of range.
    /// </summary>
    internal static float GetThresholdValue(short Type, AlarmData data)
    {
        float Ret;
        AnalogAlarmData aData = null;

        Ret = -1;
        aData = (AnalogAlarmData)data;

        switch (Type)
        {
            case 0:
                Ret = aData.HighHigh;
                break;
            case 1:
                Ret = aData.High;
                break;
            case 2:
                Ret = aData.Low;
                break;
            case 3:
                Ret = aData.LowLow;
                break;
            case 4:
                Ret = aData.Deadband;
                break;
            case 5:
                Ret = aData.Deviation;
                break;
            case 6:
                Ret = aData.Rate;
                break;
        }

        return Ret;
    }

    /// <summary>
    /// Sets the priority of the alarm under the cursor. Priority must be 0 to 255; otherwise the
    /// result is 274. With no user page the result is 256 (ERR_ALM_NO_SELECT), not the 274 that the
    /// threshold command returns in that case.
    /// </summary>
    internal static unsafe short UsrAlarmSetPriority(short Priority)
    {
        short Ret = 0;
        AlarmControlBlock* pCb;
        short An;

        if (ClientGetViewOnly() != 0)
        {
            Ret = (int)514;  //ERR_ALM_VIEW     security error
        }
        else if (bViewOnlyClientLic != 0)
        {
            Ret = (int)317; //ERR_ALM_VIEWLIC Viewonly license error
        }
        else if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if (-1 != (int)UserInstWnd)
            {
                if (Priority >= 0 && Priority < (short)256)
                {
                    An = (short)(DspCursorWhere(UserInstWnd) + 1);
                    {
                        pCb = cbFind(UserInstWnd, (sbyte*)PageHndToPtr(UserInstWnd) + 1, An);
                        if (null != pCb)
                        {
                            AlarmSetPriority(pCb, An, Priority);
                        }
                    }
                }
                else
                {
                    Ret = (int)274; //ERR_ALM_PARAM
                }
                // cbStateChange runs whenever a user page is set: after a rejected priority, after
                // a missing control block, and after a successful change.
                cbStateChange();
            }
            else
                Ret = (int)256; //ERR_ALM_NO_SELECT
        }
        else
        {
            Ret = (int)284; //ERR_ALM_DISABLE
        }

        UsrErrTrap(Ret, 0);
        return Ret;
    }

    /// <summary>
    /// Adds a comment to the event row at animation An. Only control blocks of type 10 or 15 take
    /// comments; types 0 to 9 and 11 to 14 give 274, and any other type value leaves Ret at 0. Here
    /// the enable check comes before the permission checks, so disabled alarms give 284 even for a
    /// view-only client. UsrErrTrap is called only on the no-user-page branch.
    /// </summary>
    internal static unsafe short UsrEventComment(sbyte* pStr, short An)
    {
        short Ret = 0;
        if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if (ClientGetViewOnly() != 0)
            {
                Ret = (int)514; // Permission denied
            }
            else if (bViewOnlyClientLic != 0)
            {
                Ret = (int)317; // License error
            }
            else if ((int)UserInstWnd != -1)
            {
                AlarmControlBlock* pCb;
                short index = An;
                // An index of 0, a negative one, or one above MaxAnimation falls back to the
                // cursor: An 0 with the cursor at 6 targets animation 7.
                if ((1 > (int)index) || (index >= (int)MaxAnimation + 1))
                {
                    index = (short)(DspCursorWhere(UserInstWnd) + 1);
                }
                sbyte* pPage = (sbyte*)PageHndToPtr(UserInstWnd) + 1;

                pCb = cbFind(UserInstWnd, pPage, index);
                if (null != pCb)
                {
                    // Offset is computed as in UsrAlarmSetThreshold; an Offset outside
                    // 0..nRecords-1 skips the type check and returns 0.
                    int Offset = index - (*(short*)&((byte*)pCb)[3]);
                    if (0 <= Offset && Offset < (*(short*)&((byte*)pCb)[78]))
                    {
                        switch (*(short*)&((byte*)pCb)[92])
                        {
                            case 0: // pCb->type
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 5:
                            case 6:
                            case 7:
                            case 8:
                            case 9:
                            case 11:
                            case 12:
                            case 13:
                            case 14:
                                Ret = (int)274; // Invalid parameter
                                break;
                            case 10: // pCb->type
                            case 15:
                            {
                              if (((int)*(short*)&((byte*)pCb)[261] != -1))
                              {
                                // A code block is taken before AddComment and passed to it. If
                                // AddComment returns false, the block is given back with CodeReady
                                // and 537 is returned; on success this method does not release it.
                                // A CodeBlock result of -1 gives 282.
                                short hCode = CodeBlock();
                                if ((hCode != -1))
                                {
                                  if (
                                    (false == LegacyAdaptor.Instance.AddComment(((*(short*)&((byte*)pCb)[261])), Offset, new string(pStr), hCode)))
                                  {
                                    CodeReady(hCode);
                                      Ret = (int)537; // ERR_ALM_NOTSUPP_LOG_SYSTEM_PARAM Not supported
                                  }
                                }
                                else
                                {
                                  Ret = (int)282; // ERR_ALM_NOCODE Bad compile
                                }
                              }
                              break;
                            } // case AnySelEvt
                        } // end switch cb->type
                    } // end (0 <= offset < cb->nRecords)
                } // end if (cb)
            }
            else
            {
                UsrErrTrap(274, 0); // Invalid parameter
                Ret = (int)274; // Invalid parameter
            }
        }
        else
        {
            Ret = (int)284; // Ret alarms disabled
        }

        return Ret;
    }

    /// <summary>
    /// After the permission and enable checks, calls cbStateChange only when the control block at
    /// the cursor has type 10. Any other type, a missing block, and the state-change path all
    /// return 0. With no user page, it traps and returns 274.
    /// </summary>
    internal static unsafe short UsrEventSplit()
    {
        short Ret = 0;

        if (ClientGetViewOnly() != 0)
        {
            Ret = (int)514; //ERR_ALM_VIEW     security error
        }
        else if (bViewOnlyClientLic != 0)
        {
            Ret = (int)317; //ERR_ALM_VIEWLIC Viewonly license error
        }
        else
        {
            if ((0 == (int)AlarmDisableFlag) && (0 != (int)nAlarmSupport))
            {
                if ((int)UserInstWnd != -1)
                {
                    AlarmControlBlock* pCb;
                    short index = (short)(DspCursorWhere(UserInstWnd) + 1);
                    sbyte* pPage = (sbyte*)PageHndToPtr(UserInstWnd) + 1;

                    pCb = cbFind(UserInstWnd, pPage, index);
                    if (null != pCb)
                    {
                        if (10 == *(short*)&((byte*)pCb)[92]) //pCb->type=
                        {
                            cbStateChange();
                        }
                    }
                }
                else
                {
                    UsrErrTrap(274, 0); //ERR_ALM_PARAM
                    Ret = (int)274; //ERR_ALM_PARAM
                }
            }
            else
            {
                Ret = (int)284; //ERR_ALM_DISABLE
            }
        }
        return Ret;
    }

    internal static unsafe short UsrEventDelete(short Mode, short handle, sbyte* sCluster)
    {
        short Ret = 0;

        if (ClientGetViewOnly() != 0)
        {
            Ret = (int)514; //ERR_ALM_VIEW     security error
        }
        else if (bViewOnlyClientLic != 0)
        {
            Ret = (int)317; //ERR_ALM_VIEWLIC Viewonly license error
        }
        else if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            Ret = (int)256; // ERR_ALM_NO_SELECT
        }
        else
        {
            Ret = (int)284; //ERR_ALM_DISABLE
        }

        UsrErrTrap(Ret, 0);
        return Ret;
    }

    /// <summary>
    /// Routes nMessage by Mode: 0 calls AlmSingleMsg on handle, 1 calls AlmPageMsg, 2 runs a
    /// category query, and 3 runs a priority query. Message 33 skips the view-only and licence
    /// checks unless Mode is 3. A view-only client can therefore send 33 in Modes 0 to 2, but gets
    /// 514 or 317 for any other request.
    /// </summary>
    internal static short DispatchAlarmMessage(short Mode, short handle, short nMessage, short hCluster)
    {
        short Ret = 0;

        if (ClientGetViewOnly() != 0 && (33 != nMessage || 3 == Mode))
        {
            Ret = (int)514;//ERR_ALM_VIEW     security error
        }
        else if (bViewOnlyClientLic != 0 && (33 != nMessage || 3 == Mode))
        {
            Ret = (int)317;// Trying to do something they do not have the license for
        }
        else if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if ((int)UserInstWnd != -1)
            {
                switch (Mode)
                {
                    case 0:
                        Ret = (short)AlmSingleMsg(handle, nMessage);
                        break;
                    case 1:
                        Ret = (short)AlmPageMsg(handle, nMessage);
                        break;
                    case 2:
                        // Mode 2 needs hCluster >= 0, except that a handle of 255 lets a negative
                        // cluster through to AlmQueryCatMsg. Otherwise it returns 402 without
                        // calling AlmQueryCatMsg. Mode 3 accepts no exception: a negative cluster
                        // always gives 402.
                        Ret = (short)((hCluster < 0 && handle != 255) ? 402 : AlmQueryCatMsg(hCluster, handle, nMessage));
                        break;
                    case 3:
                        Ret = ((((int)hCluster >= 0) ? AlmQueryPriMsg(hCluster, handle, nMessage) : (short)402));
                        break;
                    default:
                        Ret = (int)274; //ERR_ALM_PARAM
                        break;
                }
                cbStateChange();
            }
            else
            {
                // With no user page, Modes 2 and 3 still run the same query calls and state
                // change. Modes 0, 1 and any other value return 256 without calling cbStateChange.
                switch (Mode)
                {
                    case 2:
                        Ret = (short)((hCluster < 0 && handle != 255) ? 402 : AlmQueryCatMsg(hCluster, handle, nMessage));
                        cbStateChange();
                        break;
                    case 3:
                        Ret = (((int)hCluster >= 0) ? AlmQueryPriMsg(hCluster, handle, nMessage) : (short)402);
                        cbStateChange();
                        break;
                    default:
                        Ret = (int)256; //ERR_ALM_NO_SELECT
                        break;
                }
            }
        }
        else
        {
            Ret = (int)284; //ERR_ALM_DISABLE
        }
        UsrErrTrap(Ret, 0);
        return Ret;
    }

    /// <summary>
    /// Attaches a query function and arguments to alarm displays. hAn -1 passes the whole page to
    /// cbProcPageSetQuery; 0 means the animation under the cursor; 1..MaxAnimation names an
    /// animation directly. A value below -1 or above MaxAnimation, or a negative UserInstWnd, gives
    /// 274.
    /// </summary>
    internal static unsafe short UsrAlarmSetQuery(short hAn, sbyte* sFuncName, sbyte* sArgs, short bAlways)
    {
        short Ret = 0;
        AlarmControlBlock* pCb;
        sbyte* pPage;

        if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if ((0 <= (int)UserInstWnd) &&
                (-1 <= (int)hAn) && (hAn < (MaxAnimation + 1)))
            {
                if (-1 == hAn)
                {
                    pPage = (sbyte*)PageHndToPtr(UserInstWnd) + 1;
                    Ret = (short)cbProcPageSetQuery(UserInstWnd, pPage, sFuncName, sArgs, bAlways);
                }
                else
                {
                    if (0 == hAn)
                    {
                        hAn = (short)(DspCursorWhere(UserInstWnd) + 1);
                    }
                    pPage = (sbyte*)PageHndToPtr(UserInstWnd) + 1;
                    // cbFindGlobal is tried first; cbFind on the page runs only when it returns
                    // null. The resulting pointer goes to cbSetQueryFunction, whose result is
                    // returned.
                    pCb = cbFindGlobal(UserInstWnd, hAn);
                    if (null == pCb)
                    {
                        pCb = cbFind(UserInstWnd, pPage, hAn);
                    }
                    Ret = (short)cbSetQueryFunction(pCb, sFuncName, sArgs, bAlways);
                }
            }
            else
            {
                Ret = (int)274; //ERR_ALM_PARAM
            }
        }
        else
        {
            Ret = (int)284; //ERR_ALM_DISABLE
        }

        UsrErrTrap(Ret, 0);
        return Ret;
    }

    /// <summary>
    /// Runs a compiled query for one record. It returns 1 to show the row and 0 to hide it; when
    /// either pointer is null it returns 1, so the row is shown.
    /// </summary>
    internal static unsafe byte AlarmClientQueryRun(CICODE* pCode, RecordId* pRID, byte bUseVersion)
    {
        byte Ret = 1; // show row, default when error occurs
        if (pCode != null && pRID != null)
        {
            int Val = 0;

            // The record id is packed into two 32-bit values. The first holds the cluster in the
            // low 16 bits and the page in the high 16 bits; the second holds the entry in the low
            // 16 bits and the version flag above. Cluster 2, page 5, entry 7 with bUseVersion set
            // give 0x00050002 and 0x00010007.
            uint cluster = (uint)(*(short*)&((byte*)pRID)[0] & 0xFFFF);
            uint page = ((uint)(*(ushort*)&((byte*)pRID)[2] & 0xFFFF)) << 16;
            uint version = bUseVersion != 0 ? (uint)1 : (uint)0;
            uint entry = (uint)(*(short*)&((byte*)pRID)[4] & 0xFFFF) | ((version & 0xFFFF) << 16);

            // The first int of pCode is read as an address. The two values are written 2 and 8
            // bytes past it, and the same address is then executed by CodeExecStrEx.
            byte* pArg = (byte*)(*(int*)pCode) + 2;
            *(int*)pArg = (int)(cluster | page);
            pArg = &pArg[6];
            *(int*)pArg = (int)(entry);

            // The result string is parsed with atoi, and only its lowest bit decides visibility:
            // "3" shows the row and "2" hides it.
            Val = atoi(CodeExecStrEx((byte*)*(int*)pCode, -1));

            Ret = (byte)((Val & 0x0001) != 0 ? 1 : 0);
        }
        return Ret;
    }

    /// <summary>
    /// Increments the shared notifySequence and returns it. When the unchecked increment wraps from
    /// 0xFFFFFFFF to 0, the value is set to 1, so 0 is never returned as an id.
    /// </summary>
    internal static uint NextSequenceId()
    {
        notifySequence++;
        if (0 == notifySequence)
        {
            notifySequence = 1;
        }
        return notifySequence;
    }

    /// <summary>
    /// Finds the posted notification that both lies at address pInst and carries NotifyId in its
    /// int at byte 14. It removes that entry from the queue, deletes it with Error, and stops at
    /// the first match. When nothing matches, nothing changes.
    /// </summary>
    internal static unsafe void AlarmNotifyVarChangePost(short Error, uint NotifyId, void* pInst)
    {
        if (notifyQueue >= 0)
        {
            // The walk starts at the queue's first entry, read from the queue table at notifyQueue
            // times 107 bytes past GetQueBase. Each entry's first int holds the address of the
            // next entry, and 0 ends the list.
            NOTIFYPOST* AlarmNotify = (NOTIFYPOST*)(-1 != notifyQueue ? *(int*)((byte*)GetQueBase() + notifyQueue * 107) /*queBase[hQue].hIndex*/ : 0);

            while (null != AlarmNotify)
            {
                if ((*(int*)((byte*)AlarmNotify + 14) == (int)NotifyId) && (AlarmNotify == pInst))
                {
                    QueDelete(AlarmNotify);
                    DeletePostedNotification(Error, AlarmNotify);
                    break;
                }
                AlarmNotify = (NOTIFYPOST*)((null != AlarmNotify) ? *(int*)AlarmNotify : 0);
            }
        }
    }

    /// <summary>
    /// Deletes each posted notification whose stored time, the int at byte 18, is more than
    /// EventPushTimeout away from KerRawTime, passing 281 for each. It then sleeps for
    /// EventPushTimeout. The distance counts in both directions: with a timeout of 30, a time 50
    /// ahead of now is swept too.
    /// </summary>
    internal static unsafe void PurgeStaleNotifications(short hTask)
    {
        NOTIFYPOST* AlarmNotify;
        uint TimeNow;
        NOTIFYPOST* AlarmNotifyNext = (NOTIFYPOST*)(0);

        if (notifyQueue >= 0)
        {
            TimeNow = KerRawTime();
            for (AlarmNotify = (NOTIFYPOST*)(-1 != notifyQueue ? *(int*)((byte*)GetQueBase() + notifyQueue * 107) /*queBase[hQue].hIndex*/ : 0);
                 null != AlarmNotify;
                 AlarmNotify = AlarmNotifyNext)
            {
                uint ExpireTime = (uint)*(int*)((byte*)AlarmNotify + 18);
                uint Elapsed = (TimeNow > ExpireTime) ? (TimeNow - ExpireTime) : (ExpireTime - TimeNow);

                // The next address is read before the current entry may be deleted, so the walk
                // never reads from an entry after QueDelete and DeletePostedNotification have run
                // on it.
                AlarmNotifyNext = (NOTIFYPOST*)((null != AlarmNotify) ? *(int*)AlarmNotify : 0);

                if (Elapsed > (uint)EventPushTimeout)
                {
                    /* Sweep it */
                    QueDelete(AlarmNotify);
                    DeletePostedNotification(281, AlarmNotify);
                }
            }

            KerSleepEx((uint)EventPushTimeout);
        }
    }

    /// <summary>
    /// Kills the notification timer task and sets its handle to -1. It then drains the queue with
    /// QueRead, deleting each remaining notification with 281, and sets notifyQueue to -1. After
    /// that, AlarmNotifyVarChangePost and PurgeStaleNotifications do nothing, because both require
    /// notifyQueue &gt;= 0.
    /// </summary>
    internal static unsafe void AlarmNotifyVarChangeExit()
    {
        // Remove timer
        KerKill(notifyTimerTask);
        notifyTimerTask = -1;
  
        // Remove resources
        if (notifyQueue >= 0)
        {
            NOTIFYPOST* n = (NOTIFYPOST*)QueRead(notifyQueue);
            while (n != null)
            {
                DeletePostedNotification(281, n);
                n = (NOTIFYPOST*)QueRead(notifyQueue);
            }
            notifyQueue = -1;
        }
    }

    /// <summary>
    /// Forwards to UsrAlarmBrowseOpen with the fixed pair 1, 2; the summary variant below passes 2,
    /// 3 and otherwise forwards the same arguments.
    /// </summary>
    internal static unsafe int UsrAlmTagBrowseOpen(sbyte* pFilter, sbyte* pFields, sbyte* pCluster)
    {
        return UsrAlarmBrowseOpen(1, 2, pFilter, pFields, pCluster);
    }

    internal static unsafe int UsrAlmSummaryBrowseOpen(sbyte* pFilter, sbyte* pFields, sbyte* pCluster)
    { 
        return UsrAlarmBrowseOpen(2, 3, pFilter, pFields, pCluster);
    }

    /// <summary>
    /// This wrapper and the three after it forward hSession with one fixed command number each: 33
    /// here, 35 in UsrAlmEnable, 34 in UsrAlmDisable and 56 in UsrAlmClear.
    /// </summary>
    internal static short UsrAlmAck(int hSession)
    {
        return UsrAlarmBrowseCommand(hSession, 33);
    }

    internal static short UsrAlmEnable(int hSession)
    {
        return UsrAlarmBrowseCommand(hSession, 35);
    }

    internal static short UsrAlmDisable(int hSession)
    {
        return UsrAlarmBrowseCommand(hSession, 34);
    }

    internal static short UsrAlmClear(int hSession)
    {
        return UsrAlarmBrowseCommand(hSession, 56);
    }

    /// <summary>
    /// Copies one of a category's three format strings into the 256-byte StrReg. Type 0 uses the
    /// pointer at byte 62 of the category, 1 the one at 66, and 2 the one at 70. An unknown Type
    /// gives 274 and a missing category 256, and each is trapped. StrReg is emptied first, so both
    /// error paths return an empty string.
    /// </summary>
    internal static unsafe sbyte* UsrAlarmCatGetFormat(short Category, short Type)
    {
        CATEGORY *cat = null;
        short rc = 0;

        *StrReg = 0;

        cat = GetCategory(Category);
        if (cat != null)
        {
            switch (Type)
            {
                case 0x0000: //ALM_CAT_FORMAT_NOTIFICATION
                    strcpy_s(StrReg, 256u, (sbyte*)(*(int*)&((byte*)cat)[62]));
                    break;

                case 0x0001: //ALM_CAT_FORMAT_DISPLAY
                    strcpy_s(StrReg, 256u, (sbyte*)(*(int*)&((byte*)cat)[66]));
                    break;

                case 0x0002: //ALM_CAT_FORMAT_EXPORT
                    strcpy_s(StrReg, 256u, (sbyte*)(*(int*)&((byte*)cat)[70]));
                    break;
                default:
                    rc = (int)274; //ERR_ALM_PARAM
                    break;
            }
        }
        else
        {
            rc = (int)256; //ERR_ALM_CATEGORY
        }

        if (0 != rc)
        {
            UsrErrTrap(rc, 0);
        }

        return StrReg;
    }

    /// <summary>
    /// Opens or creates a named alarm filter. iOpenMode 0 requires an existing filter (289 if
    /// none), 1 requires creating it (380 on failure), and 2 uses an existing filter or creates one
    /// (289 on failure). Any other open mode gives 274. A non-zero result is trapped before return.
    /// </summary>
    internal static unsafe short UsrAlarmFilterOpen(sbyte* sFilterName, short iOpenMode, short iCloseMode)
    {
        short returnValue = 0;
        List<Tuple<short, short>> forClose = new List<Tuple<short, short>>();
        string filterName = null;

        if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            // Only 0 or 1 survives the iCloseMode checks. Bits above the low three fail here, and
            // bits 2 or 4 fail at the second check once bit 1 has been cleared. Bit 1 queues the
            // pair of the current page handle and 9.
            if (0 != (iCloseMode & ~7))
            {
                returnValue = (int)274; //ERR_ALM_PARAM
            }
            else if (0 != iCloseMode)
            {
                if (0 != (iCloseMode & 1))
                {
                    iCloseMode &= ~1;

                    Int16 pageHandle = GetUserInst();
                    PageTable* pPageTable = PageHndToPtr(pageHandle);

                    // The page table must exist and have a non-zero byte at offset 1; otherwise
                    // 274 is returned and nothing is queued.
                    if (null != pPageTable && 0 != *(sbyte*)&(((byte*)pPageTable)[1]))
                    {
                        forClose.Add(CreateHandleEventPair(pageHandle, 9));
                    }
                    else
                    {
                        returnValue = (int)274; //ERR_ALM_PARAM
                    }
                }

                if (0 != iCloseMode)
                {
                    returnValue = (int)274; //ERR_ALM_PARAM
                }
            }

            if (0 == returnValue)
            {
                filterName = new string(sFilterName);
                switch(iOpenMode)
                {
                    case 0:
                        // When the filter already exists the queued pair is dropped.
                        // NamedAlarmFilterDestroyOn is therefore only called for a filter that
                        // this call created.
                        if (LegacyAdaptor.Instance.NamedAlarmFilterExists(filterName))
                        {
                            forClose.Clear();
                        }
                        else
                        {
                            returnValue = (int)289; //ERR_ALM_NOFILTER
                        }
                        break;
                    case 1:
                            if (false == LegacyAdaptor.Instance.NamedAlarmFilterCreate(filterName))
                            {
                                returnValue = (int)380; // ERR_ALM_CREATE_FILTER can't create new FILTER
                            }
                        break;
                    case 2:
                        if (LegacyAdaptor.Instance.NamedAlarmFilterExists(filterName))
                        {
                            forClose.Clear();
                        }
                        else
                        {
                            if (false == LegacyAdaptor.Instance.NamedAlarmFilterCreate(filterName))
                            {
                                returnValue = (int)289; //ERR_ALM_NOFILTER
                            }
                        }
                        break;
                    default:
                        returnValue = (int)274; //ERR_ALM_PARAM
                        break;
                }
            }

            // Queued pairs go to NamedAlarmFilterDestroyOn only after the open has succeeded; a
            // list cleared above registers nothing.
            if(0==returnValue)
            {
                foreach (var rkcForClose in forClose)
                {
                    if(null != rkcForClose)
                    {
                        LegacyAdaptor.Instance.NamedAlarmFilterDestroyOn(filterName, rkcForClose);
                    }
                }
            }
        }
        else
        {
            returnValue = (int)284; //ERR_ALM_DISABLE
        }

        if (0 != returnValue)
        {
            UsrErrTrap(returnValue, 0);
        }

        return returnValue;
    }

    /// <summary>
    /// Destroys a named filter, passing a fresh code block. If the destroy fails, the block is
    /// returned with CodeReady and 274 is trapped; a CodeBlock result of -1 gives 282. When alarms
    /// are disabled, 284 is returned without calling UsrErrTrap.
    /// </summary>
    internal static unsafe short UsrAlarmFilterClose(sbyte* sFilterName)
    {
        short returnValue = 0;
        short hCode;

        if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            hCode = CodeBlock();
            if ((hCode == -1))
            {
                returnValue = (int)282; //ERR_ALM_NOCODE
            }
            else if (false == LegacyAdaptor.Instance.NamedAlarmFilterDestroy(new string(sFilterName), hCode))
            {
                CodeReady(hCode);
                returnValue = (int)274; //ERR_ALM_PARAM - couldn't find filter to delete
            }

            if (0 != returnValue)
            {
                UsrErrTrap(returnValue, 0);
            }
        }
        else
        {
            returnValue = (int)284; //ERR_ALM_DISABLE
        }

        return returnValue;
    }

    /// <summary>
    /// Copies the string at byte 263 of the control block for animation hAn into StrReg; hAn 0
    /// means the animation under the cursor. A negative hAn, one above MaxAnimation, no user page,
    /// or no control block traps 274 and returns the emptied StrReg.
    /// </summary>
    internal static unsafe sbyte* UsrAlarmGetFilterName(short hAn)
    {
        short returnValue = 0;
        AlarmControlBlock* pCb;

        *StrReg = 0;

        if ((-1 != (int)UserInstWnd) &&
            (0 <= (int)hAn) && (hAn < (MaxAnimation + 1)))
        {
            if (0 == (int)hAn)
            {
                hAn = (short)(DspCursorWhere(UserInstWnd) + 1);
            }

            sbyte* pPage = (sbyte*)PageHndToPtr(UserInstWnd) + 1;
            pCb = cbFind(UserInstWnd, pPage, hAn);
            if (null != pCb)
            {
                strcpy_s(StrReg, 256u, &((sbyte*)pCb)[263]);
            }
            else
            {
                returnValue = (int)274; //ERR_ALM_PARAM
            }
        }
        else
        {
            returnValue = (int)274; //ERR_ALM_PARAM
        }

        if (0 != returnValue)
        {
            UsrErrTrap(returnValue, 0);
        }

        return StrReg;
    }

    /// <summary>
    /// Returns 0 only when alarms are enabled and supported and RemoveFilterSession succeeds. Every
    /// other case, including disabled alarms, returns 269 without calling UsrErrTrap.
    /// </summary>
    internal static short UsrAlarmFilterEditClose(short session)
    {
        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && LegacyAdaptor.Instance.RemoveFilterSession(session))
        {
            return (int)0;
        }
        else
        {
            return (int)269; //ERR_ALM_FILTEREDIT
        }
    }

    /// <summary>
    /// Passes filterCriteria to the session builder's SetPartialFilter; UsrAlarmFilterEditAppend
    /// below uses AddPartialFilter instead. The bytes are decoded with the code page from
    /// multiLanguageGetForeignCodePage, and strlen gives the length. Session -1, an unknown
    /// session, or one without a builder gives 269 without a trap.
    /// </summary>
    internal static unsafe short UsrAlarmFilterEditSet(short session, sbyte* filterCriteria)
    {
        IRowFilterBuilder filterBuilder = null;
        IRowFilterSession filterSession = null;

        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && -1 != session
            && null != (filterSession = LegacyAdaptor.Instance.GetFilterSession(session))
            && null != (filterBuilder = filterSession.Builder)
           )
        {
            filterBuilder.SetPartialFilter(new string(filterCriteria, 0, (int)strlen(filterCriteria), Encoding.GetEncoding((int)multiLanguageGetForeignCodePage())));
            return (int)0;
        }
        else
        {
            return (int)269; //ERR_ALM_FILTEREDIT
        }
    }

    internal static unsafe short UsrAlarmFilterEditAppend(short session, sbyte* filterCriteria)
    {
        IRowFilterBuilder filterBuilder = null;
        IRowFilterSession filterSession = null;

        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && -1 != session
            && null != (filterSession = LegacyAdaptor.Instance.GetFilterSession(session))
            && null != (filterBuilder = filterSession.Builder)
           )
        {
            filterBuilder.AddPartialFilter(new string(filterCriteria, 0, (int)strlen(filterCriteria), Encoding.GetEncoding((int)multiLanguageGetForeignCodePage())));
            return (int)0;
        }
        else
        {
            return (int)269; //ERR_ALM_FILTEREDIT
        }
    }

    /// <summary>
    /// Commits the edit session with a fresh code block. A failed commit returns the block with
    /// CodeReady and gives 274; a CodeBlock result of -1 gives 282; session -1 gives 269. Each
    /// non-zero result except 284 is trapped.
    /// </summary>
    internal static short UsrAlarmFilterEditCommit(short session)
    {
        short returnValue = 0;
        short hCode;

        if (0 == (int)AlarmDisableFlag && 0 != (int)nAlarmSupport)
        {
            if (-1 == session)
            {
                returnValue = (int)269; //ERR_ALM_FILTEREDIT
            }
            else
            {
                hCode = CodeBlock();
                if ((hCode == -1))
                {
                    returnValue = (int)282; //ERR_ALM_NOCODE
                }
                else if (false == LegacyAdaptor.Instance.CommitFilterEditSession(session, hCode))
                {
                    returnValue = (int)274; //ERR_ALM_PARAM
                    CodeReady(hCode);
                }
            }

            if (0 != returnValue)
            {
                UsrErrTrap(returnValue, 0);
            }
        }
        else
        {
            returnValue = (int)284; //ERR_ALM_DISABLE
        }

        return returnValue;
    }

    /// <summary>
    /// Copies the first row filter of the session's browser into StrReg through a temporary ANSI
    /// copy from StringToHGlobalAnsi. Any failed check leaves StrReg empty. UsrAlarmFilterEditNext,
    /// UsrAlarmFilterEditPrev and UsrAlarmFilterEditLast below follow the same steps with
    /// NextRowFilter, PrevRowFilter and LastRowFilter.
    /// </summary>
    internal static unsafe sbyte* UsrAlarmFilterEditFirst(short session)
    {
        IRowFilterBrowser filterBrowser = null;
        IRowFilterSession filterSession = null;

        *StrReg = 0;

        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && -1 != session
            && null != (filterSession = LegacyAdaptor.Instance.GetFilterSession(session))
            && null != (filterBrowser = filterSession.Browser)
           )
        {
            {
                void* tempReturnValue;
                // The unmanaged ANSI copy has to be freed with FreeHGlobal once strcpy_s has
                // copied it, because only StrReg keeps the text afterwards.
                IntPtr tempIntPtrPinned = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filterBrowser.FirstRowFilter);
                tempReturnValue = tempIntPtrPinned.ToPointer();
                strcpy_s(StrReg, 256u, (sbyte*)tempReturnValue);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(tempIntPtrPinned);
            }
        }

        return StrReg;
    }

    /// <summary>
    /// Also requires HasMore. Once HasMore is false the result is an empty string, the same as
    /// after a failed check, so the two cases cannot be told apart from the return value.
    /// </summary>
    internal static unsafe sbyte* UsrAlarmFilterEditNext(short session)
    {
        IRowFilterBrowser filterBrowser = null;
        IRowFilterSession filterSession = null;

        *StrReg = 0;

        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && -1 != session
            && null != (filterSession = LegacyAdaptor.Instance.GetFilterSession(session))
            && null != (filterBrowser = filterSession.Browser)
            && filterBrowser.HasMore
           )
        {
            {
                void* tempReturnValue;
                IntPtr tempIntPtrPinned = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filterBrowser.NextRowFilter);
                tempReturnValue = tempIntPtrPinned.ToPointer();
                strcpy_s(StrReg, 256u, (sbyte*)tempReturnValue);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(tempIntPtrPinned);
            }
        }

        return StrReg;
    }

    internal static unsafe sbyte* UsrAlarmFilterEditPrev(short session)
    {
        IRowFilterBrowser filterBrowser = null;
        IRowFilterSession filterSession = null;

        *StrReg = 0;

        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && -1 != session
            && null != (filterSession = LegacyAdaptor.Instance.GetFilterSession(session))
            && null != (filterBrowser = filterSession.Browser)
           )
        {
            {
                void* tempReturnValue;
                IntPtr tempIntPtrPinned = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filterBrowser.PrevRowFilter);
                tempReturnValue = tempIntPtrPinned.ToPointer();
                strcpy_s(StrReg, 256u, (sbyte*)tempReturnValue);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(tempIntPtrPinned);
            }
        }

        return StrReg;
    }

    internal static unsafe sbyte* UsrAlarmFilterEditLast(short session)
    {
        IRowFilterBrowser filterBrowser = null;
        IRowFilterSession filterSession = null;

        *StrReg = 0;

        if (0 == (int)AlarmDisableFlag
            && 0 != (int)nAlarmSupport
            && -1 != session
            && null != (filterSession = LegacyAdaptor.Instance.GetFilterSession(session))
            && null != (filterBrowser = filterSession.Browser)
           )
        {
            {
                void* tempReturnValue;
                IntPtr tempIntPtrPinned = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filterBrowser.LastRowFilter);
                tempReturnValue = tempIntPtrPinned.ToPointer();
                strcpy_s(StrReg, 256u, (sbyte*)tempReturnValue);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(tempIntPtrPinned);
            }
        }

        return StrReg;
    }

    internal static short UsrSOEArchive()
    {
        short returnValue = 0;

        return returnValue;
    }

    internal static unsafe short UsrSOEMount(sbyte* sPath)
    {
        short returnValue = 0;

        return returnValue;
    }

    internal static short UsrSOEDismount()
    {
        short returnValue = 0;

        return returnValue;
    }

    /// <summary>
    /// Returns the buffer's data pointer advanced by _Off bytes; _Off 4 points at the fifth byte.
    /// </summary>
    internal static unsafe sbyte* GetBufferAt(ByteBuffer* h, uint _Off)
    {
        sbyte* s = (sbyte*)(GetBufferPointer(h)) + (int)_Off;
        return s;
    }

    internal static unsafe sbyte* GetBufferData(ByteBuffer* h)
    {
        sbyte* s = GetBufferCString(h);
        return s;
    }

    /// <summary>
    /// Reads the size as the int at byte 16 of the buffer structure; GetWideBufferSize reads the
    /// same offset of a BrowseRecordBlock.
    /// </summary>
    internal static unsafe uint GetBufferSize(ByteBuffer* h)
    {
        uint s = (uint)((*(int*)((byte*)(h) + 16)));
        return s;
    }

    internal static unsafe void ResizeBuffer(ByteBuffer* h, uint _Newsize)
    {
        AssignNarrowFill(h, _Newsize, (sbyte)0);
    }

    internal static unsafe uint GetWideBufferSize(BrowseRecordBlock* h)
    {
        uint s = (uint)((*(int*)((byte*)(h) + 16)));
        return s;
    }

    /// <summary>
    /// Allocates _size bytes with AllocateBuffer and stores the address in the first pointer-sized
    /// field of h. It returns the same h it received.
    /// </summary>
    internal static unsafe msclr.interop.details.CharBuffer* AllocateHandle(msclr.interop.details.CharBuffer* h, uint _size)
    {
        sbyte* buffer = (sbyte*)AllocateBuffer(_size);
        *(sbyte**)h = buffer;
        return h;
    }

}
