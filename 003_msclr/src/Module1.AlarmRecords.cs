using System.Runtime.InteropServices;

internal partial class Module1
{
    internal static unsafe int UsrAlarmQueryNextRec(int rec, short hGroup, short type, short hArea, short nQuery, sbyte* sCluster)
    {
        // When nQuery is nonzero, hGroup travels as the second group argument and the first is
        // zero; otherwise hGroup goes first and the second is zero. AlarmFindNextRecQuery
        // therefore sees exactly one of the two group handles.
        short t = ((nQuery != 0) ? ((short)0) : hGroup);
        short hGroup2 = ((nQuery != 0) ? hGroup : ((short)0));
        return AlarmFindNextRecQuery(rec, t, hGroup2, hArea, type, sCluster);
    }

    internal static unsafe short UsrAlarmAckRec(int rec, sbyte* cluster)
    {
        short result = AlarmCommandRec(AlarmCommandEnum.ALM_ACK, rec, cluster);
        return result;
    }

    internal static unsafe short UsrAlarmDisableRec(int rec, sbyte* cluster)
    {
        short result = AlarmCommandRec(AlarmCommandEnum.ALM_DISABLE, rec, cluster);
        return result;
    }

    internal static unsafe short UsrAlarmEnableRec(int rec, sbyte* cluster)
    {
        short result = AlarmCommandRec(AlarmCommandEnum.ALM_ENABLE, rec, cluster);
        return result;
    }

    internal static unsafe short UsrAlarmClearRec(int rec, sbyte* sCluster)
    {
        // Clear goes through a transaction command, code 56, instead of the AlarmCommandEnum path
        // used by ack, enable and disable.
        short result = AlarmTranCommandRec(56, rec, sCluster);
        return result;
    }

    internal static unsafe int UsrAlarmFindNextRec(int rec, sbyte* sTag, sbyte* sName, sbyte* sDesc, sbyte* sCluster)
    {
        return AlarmFindNextRecByTag(rec, sTag, sName, sDesc, sCluster);
    }

    internal static unsafe short UsrAlarmSetThresholdRec(int rec, short Type, sbyte* Value, sbyte* Cluster)
    {
        // Checks run in a fixed order. A view-only client gives 514, which wins over a view-only
        // licence (317). Any remaining failed condition gives 274.
        short result = 274;
        JaldeMex.Alarm.Client.Adaptor.SetThresholdRecVars vars = null;
        if (ClientGetViewOnly() != 0)
        {
            result = 514;
        }
        else if (bViewOnlyClientLic != 0)
        {
            result = 317;
        }
        else if ((AlarmDisableFlag == 0) && (nAlarmSupport != 0) && (0 <= Type && Type <= 6))
        {
            vars = new JaldeMex.Alarm.Client.Adaptor.SetThresholdRecVars(new string(Value), Type, CodeCurrHnd());
            result = AlarmGetTagByRecordNumber(vars, rec, Cluster);
        }
        else
        {
            result = 274;
        }
        return result;
    }

    internal static unsafe short UsrAlarmSetDelayRec(int rec, short Type, sbyte* Value, sbyte* Cluster)
    {
        short result = 0;
        JaldeMex.Alarm.Client.Adaptor.SetDelayRecVars vars = null;
        // atol parses only the integer part, so "12.7" gives 12. An empty string gives 0. A
        // negative delay fails the check below and yields 274.
        double dDelay = (strlen(Value) != 0) ? atol(Value) : 0;
        if (ClientGetViewOnly() != 0)
        {
            result = 514;
        }
        else if (bViewOnlyClientLic != 0)
        {
            result = 317;
        }
        else if ((AlarmDisableFlag == 0) && (nAlarmSupport != 0) && (0 <= Type && Type <= 5) && (dDelay >= 0.0))
        {
            vars = new JaldeMex.Alarm.Client.Adaptor.SetDelayRecVars(new string(Value), Type, CodeCurrHnd());
            result = AlarmGetTagByRecordNumber(vars, rec, Cluster);
        }
        else
        {
            result = 274;
        }
        return result;
    }

    internal static unsafe int UsrAlarmGetDelayRec(int rec, short Type, sbyte* sCluster)
    {
        short num = 0;
        JaldeMex.Alarm.Client.Adaptor.GetDelayRecVars vars = null;
        // The disabled test here is AlarmDisableFlag == 1, while the setters require
        // AlarmDisableFlag == 0.
        if ((AlarmDisableFlag == 1) || (nAlarmSupport == 0) || (Type < 0) || (Type > 5))
        {
            UsrErrTrap(274, 0);
        }
        else
        {
            vars = new JaldeMex.Alarm.Client.Adaptor.GetDelayRecVars(Type, CodeCurrHnd());
            num = AlarmGetTagByRecordNumber(vars, rec, sCluster);
            if (num != 0)
            {
                UsrErrTrap(num, 0);
            }
        }
        return -1;
    }

    internal static unsafe double UsrAlarmGetThresholdRec(int rec, short Type, sbyte* sCluster)
    {
        short num = 0;
        JaldeMex.Alarm.Client.Adaptor.GetThresholdRecVars vars = null;
        if ((AlarmDisableFlag == 0) && (nAlarmSupport != 0))
        {
            vars = new JaldeMex.Alarm.Client.Adaptor.GetThresholdRecVars(Type, CodeCurrHnd());
            num = AlarmGetTagByRecordNumber(vars, rec, sCluster);
            if (num != 0)
            {
                UsrErrTrap(num, 0);
            }
        }
        else
        {
            UsrErrTrap(274, 0);
        }
        return 0.0;
    }

    internal static unsafe short UsrAlarmSetPriorityRec(int rec, short Priority)
    {
        checked
        {
            short result = 274;
            if (ClientGetViewOnly() != 0)
            {
                result = 514;
            }
            else if (bViewOnlyClientLic != 0)
            {
                result = 317;
            }
            else if ((AlarmDisableFlag == 0) && (nAlarmSupport != 0) && (0 <= Priority && Priority <= 255))
            {
                // The 18-byte request block comes from StackGet. It is returned by StackPut on
                // every path through this branch, including an unknown SLID and a missing
                // transaction handle.
                ALM_SET* ptr = (ALM_SET*)StackGet(18);
                _ALM_CLUSTER_SLID* aLMClusterSLID = AlarmGetSLID(unchecked((uint)rec));
                if (aLMClusterSLID != null)
                {
                    // Lookup failure gives error 281. On success, the int at byte offset 2 of the
                    // cluster SLID is copied to offset 2 of the request block before it is filled.
                    short clientTranHnd = ClusterGetClientTranHnd(aLMClusterSLID->nCluster, ClusterServiceType.CLUSTER_BLACK);
                    if (clientTranHnd == -1)
                    {
                        result = 281;
                    }
                    else
                    {
                        *(int*)((byte*)ptr + 2) = *(int*)((byte*)aLMClusterSLID + 2);
                        ALMRUNTIME* ptr2 = (ALMRUNTIME*)cacheData(unchecked((uint)rec));
                        // The priority is written only when m_AlarmStatus is 3. For any other
                        // status nothing is sent, yet the result is still 0.
                        if (ptr2->m_AlarmStatus == 3)
                        {
                            ptr->uID = ClientGetUser();
                            ptr->Value = Priority;
                            // The length passed to TranWrite must match the 18 bytes taken from
                            // StackGet.
                            TranWrite(clientTranHnd, 59, ptr, 18, null);
                        }
                        result = 0;
                    }
                }
                StackPut(ptr);
            }
            return result;
        }
    }

    internal static unsafe sbyte* UsrAlarmGetRec(int rec, sbyte* sField, VERID ver, sbyte* sCluster)
    {
        short num = 0;
        JaldeMex.Alarm.Client.Adaptor.GetFieldRecVars vars = null;
        *StrReg = 0;
        // StrReg is cleared before the lookup, so a failed lookup returns an empty string along
        // with the trapped error.
        vars = new JaldeMex.Alarm.Client.Adaptor.GetFieldRecVars(new string(sField), CodeCurrHnd());
        num = AlarmGetTagByRecordNumber(vars, rec, sCluster);
        if (num != 0)
        {
            UsrErrTrap(num, 0);
        }
        return StrReg;
    }

    internal static unsafe int UsrAlarmSumFirst(sbyte* sCluster)
    {
        // -1 as the index makes UsrAlarmSumNext start from the first entry.
        return UsrAlarmSumNext(-1, sCluster);
    }

    internal static unsafe int UsrAlarmSumNext(int index, sbyte* sCluster)
    {
        int result = 0;
        // When RedirectCurrentCicodeCall returns nonzero, the local summary is not read and -1 is
        // returned.
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (-1) : AlarmSumNext(index));
        return result;
    }

    internal static unsafe sbyte* UsrAlarmSumGet(int Index, sbyte* sField, sbyte* sCluster)
    {
        *StrReg = 0;
        // StrReg is cleared first, so a redirected call returns an empty string.
        sbyte* result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? StrReg : AlarmSumGet(Index, sField));
        return result;
    }

    internal static unsafe short UsrAlarmSumSet(int Index, sbyte* sField, sbyte* sData, sbyte* sCluster, byte bRedundant)
    {
        short result = 0;
        // A redirected set returns 0, the same value as a local success.
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (short)0 : AlarmSumSet(Index, sField, sData, bRedundant));
        return result;
    }

    internal static unsafe sbyte* UsrAlarmGetDsp(short hAn, sbyte* sField)
    {
        *StrReg = 0;
        // hAn must lie in 1..MaxAnimation, and a user instance window must be active. Otherwise an
        // empty StrReg is returned.
        if ((AlarmDisableFlag == 0) && (nAlarmSupport != 0) && (UserInstWnd >= 0) && (1 <= hAn && hAn < MaxAnimation + 1))
        {
            short userInstWnd = UserInstWnd;
            AlarmControlBlock* ptr = cbFind(userInstWnd, (sbyte*)PageHndToPtr(userInstWnd) + 1, hAn);
            if (ptr != null)
            {
                // A control block in mode 1, or a current code thread in mode 6, reads fields
                // locally. Otherwise a zero from AlarmDspGetField traps error 282.
                if (ptr->m_nCbMode == 1 || CodeHndToPtr(CodeCurrHnd())->nMode == 6)
                {
                    AlarmDspGetFieldLocal(ptr, hAn, sField);
                }
                else if (AlarmDspGetField(ptr, hAn, sField) == 0)
                {
                    UsrErrTrap(282, 0);
                }
            }
        }
        return StrReg;
    }

    internal static unsafe void AlarmGetField(sbyte* sField, ALMRUNTIME* pAlarmRT, sbyte* Buff)
    {
        // Nothing is written to Buff when no record is given or no field format is loaded, so Buff
        // keeps what the caller put there.
        if (pAlarmRT != null && hAlarmFieldFmt != -1)
        {
            AlmFmtGetField(hAlarmFieldFmt, pAlarmRT, sField, Buff);
        }
    }

    internal static unsafe void AlarmViewGetField(sbyte* sField, short hView, sbyte* Buff, byte regionalFormat)
    {
        if (hView != -1 && hAlarmFieldFmt != -1)
        {
            AlarmViewFmtGetField(hAlarmFieldFmt, hView, sField, Buff, regionalFormat);
        }
    }

    internal static unsafe int UsrAlarmSumSplit(int Index, sbyte* sCluster, int onTime, uint onMilli, byte bRedundant)
    {
        int result = 0;
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (-1) : AlarmSumSplit(Index, onTime, onMilli, bRedundant));
        return result;
    }

    internal static unsafe short UsrAlarmSumCommit(int Index, sbyte* sCluster)
    {
        short result = 0;
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (short)0 : EventCommit(Index));
        return result;
    }

    internal static unsafe short UsrAlarmSumDelete(int Index, sbyte* sCluster)
    {
        short result = 0;
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (short)0 : AlarmSumDelete(Index));
        return result;
    }

    internal static unsafe int UsrAlarmSumAppend(sbyte* sTag, sbyte* sCluster, int onTime, uint onMilli, byte bRedundant)
    {
        int result = 0;
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (-1) : AlarmSumAppend(sTag, (uint)onTime, onMilli, bRedundant));
        return result;
    }

    internal static unsafe int UsrAlarmSumLast(sbyte* sCluster)
    {
        // -1 as the index makes UsrAlarmSumPrev start from the last entry.
        return UsrAlarmSumPrev(-1, sCluster);
    }

    internal static unsafe int UsrAlarmSumPrev(int index, sbyte* sCluster)
    {
        int result = 0;
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? (-1) : AlarmSumPrev(index));
        return result;
    }

    internal static unsafe int UsrAlarmSumFind(int rec, int time, sbyte* sCluster)
    {
        int result = 0;
        short num = 0;
        if (RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0)
        {
            result = -1;
        }
        else
        {
            // A record whose local ID type is 1 is replaced by the int at offset 2 of its cluster
            // SLID before the summary search. If the SLID is missing, error 274 is trapped and -1
            // is returned without searching.
            if (1 == AlmLocalIDGetType(rec))
            {
                _ALM_CLUSTER_SLID* aLMClusterSLID = AlarmGetSLID((uint)rec);
                if (aLMClusterSLID != null)
                {
                    rec = *(int*)((byte*)aLMClusterSLID + 2);
                }
                else
                {
                    num = 274;
                }
            }
            if (num == 0)
            {
                result = AlarmSumFind(rec, time);
            }
            else
            {
                UsrErrTrap(num, 0);
                result = -1;
            }
        }
        return result;
    }

    internal static unsafe int UsrAlarmSumFindExact(int rec, int time, uint milli, sbyte* sCluster)
    {
        int result = 0;
        short num = 0;
        if (RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0)
        {
            result = -1;
        }
        else
        {
            // Same translation as in UsrAlarmSumFind. A type-1 record with no SLID traps 274 and
            // returns -1.
            if (1 == AlmLocalIDGetType(rec))
            {
                _ALM_CLUSTER_SLID* aLMClusterSLID = AlarmGetSLID((uint)rec);
                if (aLMClusterSLID != null)
                {
                    rec = *(int*)((byte*)aLMClusterSLID + 2);
                }
                else
                {
                    num = 274;
                }
            }
            if (num == 0)
            {
                result = AlarmSumFindExact(rec, time, milli);
            }
            else
            {
                UsrErrTrap(num, 0);
                result = -1;
            }
        }
        return result;
    }

    internal static unsafe short UsrAlarmSumType(int index, sbyte* sCluster)
    {
        short result = 0;
        result = ((RedirectCurrentCicodeCall(ClusterServiceType.CLUSTER_BLACK, sCluster, null) != 0) ? ((short)(-1)) : AlarmSumType(index));
        return result;
    }

    internal static unsafe short AlmBrowseOpen(DATA_BROWSE_OPEN* pRequest, sbyte* pCluster, byte bRegionalFormat)
    {
        checked
        {
            // The 403 is always overwritten by MCDataBrowseOpen's result.
            var num = (short)403;
            num = MCDataBrowseOpen(pRequest, pCluster, bRegionalFormat);
            return num;
        }
    }

    internal static unsafe void SetBrowseSession(AlarmBrowseWrapper* alarmBrowseWrapper, int hSession)
    {
        *(int*)((byte*)alarmBrowseWrapper + 12) = hSession;
    }

    internal static unsafe short BrowseFirstPage(AlarmBrowseWrapper* pBrowseWrapper, int cookie)
    {
        short num = 0;
        // If the first page is already held, the index is reset to 0 and the request is completed
        // at once with request type 17.
        if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.IsFirstPage(pBrowseWrapper->hTorlerenBrowse))
        {
            num = SetCurrentIndex(pBrowseWrapper, 0);
            BrowseRequestComplete(pBrowseWrapper, 17, num, cookie, false);
        }
        else
        {
            // Request information is registered before PageFirst so the data-ready handler can
            // match the reply to this cookie. A zero from PageFirst is reported as 407, not 0.
            BrowseDataReadyEventHandler.SetRequestInformation(pBrowseWrapper->hAgentBrowse, 17, cookie, 412);
            num = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.PageFirst(pBrowseWrapper->hTorlerenBrowse);
            if (num == 0)
            {
                num = 407;
            }
        }
        return num;
    }

    internal static unsafe short BrowseNextPage(AlarmBrowseWrapper* pBrowseWrapper, int cookie, [MarshalAs(UnmanagedType.U1)] bool inCache)
    {
        // Moving past pageTerminalPosition steps onto the next page. 412 from SetCurrentIndex is
        // the only result that leads to a fetch, and only when the data is not in cache. The
        // checked add throws if the position is int.MaxValue.
        short num = SetCurrentIndex(pBrowseWrapper, checked(pBrowseWrapper->pageTerminalPosition + 1));
        if (!inCache && num == 412)
        {
            // On the last page, the request is completed straight away with the 412 result instead
            // of asking for more data.
            if (JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.IsLastPage(pBrowseWrapper->hTorlerenBrowse))
            {
                BrowseRequestComplete(pBrowseWrapper, 2, num, cookie, false);
            }
            else
            {
                // As in BrowseFirstPage, the request is registered before PageNext, and a zero
                // from PageNext becomes 407.
                BrowseDataReadyEventHandler.SetRequestInformation(pBrowseWrapper->hAgentBrowse, 2, cookie, 412);
                num = JaldeMex.Alarm.Client.Adaptor.LegacyAdaptor.Instance.PageNext(pBrowseWrapper->hTorlerenBrowse);
                if (num == 0)
                {
                    num = 407;
                }
            }
        }
        return num;
    }

}
