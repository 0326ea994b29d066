/*
 * Validates and applies settings on alarm display control blocks, tracks the state of each block's
 * request records, and provides small memory, string and COM helper routines plus the Usr* entry
 * points. Setters such as cbSetType, cbSetSortMode and cbSetFont validate a short value and store
 * it in the AlarmControlBlock. They then either push the change to LegacyAdaptor for blocks with a
 * view handle (dvID not -1) or call RefreshRequestStates. Each block has nReqCnt request records
 * spaced 16 bytes apart, starting at the address in cs. The short at offset 0 of a record is
 * matched against cluster handles, and the short at offset 2 holds a bit-flag state that the
 * cb*State helpers read and write. The global walks step through the control block table 522 bytes
 * at a time and act only on blocks whose first byte is nonzero, while the Usr* functions report
 * failures through UsrErrTrap.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;
using ATL;
using std;

internal partial class Module1
{
    /// <summary>
    /// Moves the first visible record to Offset and derives the 1-based page number nStart by
    /// integer division: Offset 25 with nNumRecs 10 gives 25/10+1 = 3. With nNumRecs zero or
    /// negative the division is skipped and the block is reset to offset 0, page 1, whatever Offset
    /// was. Always returns 0.
    /// </summary>
    internal unsafe static short cbSetOffset(AlarmControlBlock* pCntl, int Offset)
    {
        short result = 0;

        // An unchanged offset returns at once, without refreshing the request records.
        if (Offset != pCntl->nOffset)
        {
            if (pCntl->nNumRecs > 0)
            {
                pCntl->nOffset = Offset;
                pCntl->nStart = (short)(Offset / pCntl->nNumRecs + 1);
            }
            else
            {
                pCntl->nStart = 1;
                pCntl->nOffset = 0;
            }
            RefreshRequestStates(pCntl);
        }
        return result;
    }

    /// <summary>
    /// Changes the display type. The short cast happens before validation, so an nInput outside the
    /// short range is truncated first: 65538 becomes 2 and is accepted as type 2. Accepted types
    /// return 0 and clear xBeingEdited. Rejected ones return 274 and leave nDspType unchanged.
    /// Asking for the current type returns 0 without any action.
    /// </summary>
    internal unsafe static short cbSetType(AlarmControlBlock* pCntl, int nInput)
    {
        bool activateAlmControl = true;

        short uvInput = (short)nInput;
        short error = 0;

        if (uvInput != pCntl->nDspType)
        {
            // Only types 0 to 16 pass this check. Within that range, the switch sorts them into
            // view types, rejected types, and the remaining type handled by default.
            bool validType = ((0 <= uvInput && uvInput < 17)? 1 : 0) != 0;
            if (validType)
            {
                switch (uvInput)
                {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 10:
                case 11:
                case 12:
                case 15:
                    // With an existing view, the new type goes straight to the adaptor from the
                    // argument, because nDspType is only written after the switch. Without a view,
                    // the request records are refreshed instead.
                    AlarmDisplayType alarmDisplayType = (AlarmDisplayType)uvInput;
                    if (pCntl->dvID != -1)
                    {
                        LegacyAdaptor.Instance.UpdateViewHndDisplayType(pCntl->dvID, alarmDisplayType);
                    }
                    else
                    {
                        RefreshRequestStates(pCntl);
                    }
                    error = 0;
                    break;
                case    5:
                case    6:
                case    7:
                case    8:
                case    9:
                case   13:
                case   14:
                    // Clearing the flag keeps nDspType at its old value below.
                    activateAlmControl = false;
                    error = 274;
                    break;
                default:
                    // An existing view is deleted here, and dvID is set to -1 so later setters
                    // take their non-view paths. The block is made idle before the refresh.
                    if (pCntl->dvID != -1)
                    {
                        LegacyAdaptor.Instance.DeleteViewHnd(pCntl->dvID);
                        pCntl->dvID = -1;
                        cbSetStateIdle(pCntl);
                    }
                    RefreshRequestStates(pCntl);
                    error = 0;
                    break;
                }

                // Storing only after the switch means a rejected type leaves the block exactly as
                // it was.
                if (activateAlmControl)
                {
                    pCntl->nDspType = uvInput;
                    pCntl->xBeingEdited = 0;
                }
            }
            else
            {
                error = 274;
            }
        }

        short result = error;

        return result;
    }

    /// <summary>
    /// Sets the category filter, accepting 0 to 16375 or -1. The short cast runs first, so nInput
    /// 65535 becomes -1 and passes. Out-of-range values return 274 and change nothing. An unchanged
    /// value returns 0 with no refresh.
    /// </summary>
    internal unsafe static short cbSetDspCat(AlarmControlBlock* pCntl, int nInput)
    {
        short uvInput = (short)nInput;
        short result = 0;
        if (uvInput != pCntl->nCatFilter)
        {
            bool validCategory = ((0 <= uvInput && uvInput < 16376) || uvInput == -1 ? 1 : 0) != 0;
            if (validCategory)
            {
                pCntl->nCatFilter = uvInput;
                RefreshRequestStates(pCntl);
            }
            else
            {
                result = 274;
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts a format that FmtValid approves, or -1 without consulting FmtValid. On success the
    /// request records are refreshed; otherwise 274 is returned and nFormat is kept.
    /// </summary>
    internal unsafe static short cbSetFormat(AlarmControlBlock* pCntl, int nInput)
    {
        short format = (short)nInput;
        short result = 0;
        if (format != pCntl->nFormat)
        {
            bool validFormat = FmtValid(format) != 0 || format == -1;
            if (validFormat)
            {
                pCntl->nFormat = format;
                RefreshRequestStates(pCntl);
            }
            else
            {
                result = 274;
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts a font index of 0 to 255 or -1. For example, 300 returns 274, while 255 is stored
    /// and triggers a refresh.
    /// </summary>
    internal unsafe static short cbSetFont(AlarmControlBlock* pCntl, int nInput)
    {
        short font = (short)nInput;
        short result = 0;
        if (font != pCntl->nFont)
        {
            bool validFont = (0 <= font && font < 256) || font == -1;
            if (validFont)
            {
                pCntl->nFont = font;
                RefreshRequestStates(pCntl);
            }
            else
            {
                result = 274;
            }
        }

        return result;
    }

    /// <summary>
    /// For the cluster behind the opened transaction, every active block that has a request record
    /// for that cluster gets that record's state set to 2. A cache is then created for the cluster,
    /// even when no control block table exists.
    /// </summary>
    internal unsafe static void cbConnectOpen(short hTran)
    {
        AlarmControlBlock* currentControlBlock;
        short num;
        short srvHndCluster = (short)ClusterHndFromClientTranHnd(hTran);
        if (_ControlBlock != null)
        {
            currentControlBlock = _ControlBlock;
            // The table entry for _hControlBlock gives the block count. Blocks lie contiguously
            // 522 bytes apart, so the pointer is advanced with byte arithmetic at the end of each
            // pass.
            for (num = TblGetTable()[_hControlBlock].wSize; num > 0; num -= 1)
            {
                // Only blocks whose first byte is nonzero are touched; the others are stepped
                // over.
                bool activateAlmControl = *(byte*)currentControlBlock != 0;
                if (activateAlmControl)
                {
                    _REQUEST_INFO* req_info = cbFindRequestInfoByCluster(srvHndCluster, currentControlBlock);
                    if (req_info != null)
                    {
                        *(short*)((byte*)req_info + 2) = 2;
                    }
                }
                currentControlBlock = (AlarmControlBlock*)((byte*)currentControlBlock + 522);
            }
        }

        // This sits outside the null check, so it runs on every call.
        byte result = cacheCreate(srvHndCluster);
    }

    /// <summary>
    /// Refreshes the request records of every block whose first byte is nonzero, walking the table
    /// 522 bytes per block as cbConnectOpen does.
    /// </summary>
    internal unsafe static void cbStateChange()
    {
        AlarmControlBlock* currentControlBlock;
        if (_ControlBlock != null)
        {
            currentControlBlock = _ControlBlock;
            for (int num = TblGetTable()[_hControlBlock].wSize; num > 0; num -= 1)
            {
                bool activateAlmControl = *(byte*)currentControlBlock != 0;
                if (activateAlmControl)
                {
                    RefreshRequestStates(currentControlBlock);
                }
                currentControlBlock = (AlarmControlBlock*)((byte*)currentControlBlock + 522);
            }
        }
    }

    /// <summary>
    /// Performs exactly the same walk and refresh as cbStateChange.
    /// </summary>
    internal unsafe static void cbUserChange()
    {
        AlarmControlBlock* currentControlBlock;
        if (_ControlBlock != null)
        {
            currentControlBlock = _ControlBlock;
            for (int num = TblGetTable()[_hControlBlock].wSize; num > 0; num -= 1)
            {
                bool activateAlmControl = *(byte*)currentControlBlock != 0;
                if (activateAlmControl)
                {
                    RefreshRequestStates(currentControlBlock);
                }
                currentControlBlock = (AlarmControlBlock*)((byte*)currentControlBlock + 522);
            }
        }
    }

    /// <summary>
    /// Switches the display mode, accepting only 0 or 1 and returning 274 for anything else. The
    /// mode is stored before the switch on nDspType, so pCntl already holds it when cbSetCategory
    /// or cbSetPriority is called. Their return values are discarded, so a valid mode always
    /// returns 0.
    /// </summary>
    internal unsafe static short cbSetDspMode(AlarmControlBlock* pCntl, int nInput)
    {
        short uvInput = (short)nInput;
        short result = 0;
        if (uvInput != pCntl->nDspMode)
        {
            bool validDspMode = (0 <= uvInput && uvInput < 2) ? true : false;
            if (validDspMode)
            {
                pCntl->nDspMode = uvInput;
                switch (pCntl->nDspType)
                {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 10:
                case 11:
                case 12:
                case 15:
                    if (pCntl->dvID != -1)
                    {
                        // Mode 0 re-applies the saved category, and mode 1 re-applies the saved
                        // priority. The stored field is set to -1 first, so during the call it
                        // differs from the value passed in; the saved value travels only in the
                        // local copy.
                        if (pCntl->nDspMode == 0)
                        {
                            short oldCategory = pCntl->nCategory;
                            pCntl->nCategory = -1;
                            cbSetCategory(pCntl, oldCategory);
                        }
                        else
                        {
                            short oldPriority = pCntl->nOldPriority;
                            pCntl->nOldPriority = -1;
                            cbSetPriority(pCntl, oldPriority);
                        }
                    }
                    break;
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 13:
                case 14:
                // Non-view display types, and any type not listed, just refresh the request
                // records.
                default:
                    {
                        RefreshRequestStates(pCntl);
                        break;
                    }
                }
            }
            else
            {
                result = 274;
            }
        }

        return result;
    }

    /// <summary>
    /// Selects the sort mode, 0 or 1. For view types with a view, mode 1 with a non-null pKey sends
    /// pKey's text as the order key; otherwise an empty key is sent. nSortMode is written before
    /// the adaptor call, so a failed update returns 274 with the new mode already stored.
    /// </summary>
    internal unsafe static short cbSetSortMode(AlarmControlBlock* pCntl, int nInput)
    {
        short uvInput = (short)nInput;
        short result = 0;

        if (uvInput != pCntl->nSortMode)
        {
            bool validSortMode = ((0 <= uvInput && uvInput < 2) ? 1 : 0) != 0;
            if (validSortMode)
            {
                pCntl->nSortMode = uvInput;
                switch (pCntl->nDspType)
                {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 10:
                case 11:
                case 12:
                case 15:
                    {
                        if (pCntl->dvID != -1)
                        {
                            string orderByKey = "";
                            if (1 == pCntl->nSortMode && pCntl->pKey != null)
                            {
                                orderByKey = new string(pCntl->pKey);
                            }
                            // Only the order key carries a value here; the display type is passed
                            // as -1 and the other filter arguments as null.
                            if (
                                !LegacyAdaptor.Instance.UpdateFilterAndView(
                                    pCntl->nLexID,
                                    pCntl->dvID,
                                    (AlarmDisplayType)(-1),
                                    null, 
                                    null, 
                                    orderByKey, 
                                    null))
                            {
                                result = 274;
                            }
                        }
                        break;
                    }
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 13:
                case 14:
                default:
                    {
                        RefreshRequestStates(pCntl);
                        break;
                    }
                }
            }
            else
            {
                result = 274;
            }
        }

        return result;
    }

    /// <summary>
    /// Links a named alarm filter to the block's view. A null block, a block without a view, or a
    /// null name returns 274. A negative handle from CodeBlock returns 282. An empty name is passed
    /// to the adaptor as null.
    /// </summary>
    internal unsafe static short cbSetFilterName(AlarmControlBlock* pCntl, sbyte* sFilterName)
    {
        short result;

        if (pCntl == null || pCntl->dvID == -1 || sFilterName == null)
        {
            result = 274;
        }
        else
        {
            short codeBlock = CodeBlock();

            if (codeBlock < 0)
            {
                result = 282;
            }
            else
            {
                string filter;
                if (*sFilterName == 0)
                {
                    filter = null;
                }
                else
                {
                    filter = new string(sFilterName);
                }

                // A zero result records the name in sFilterName, at most 255 bytes including the
                // terminator. Any other result is passed to UnblockCicodeInteger for codeBlock as
                // both result and error, and is also returned.
                short returnValue = LegacyAdaptor.Instance.NamedAlarmFilterLink(pCntl->dvID, filter, codeBlock);
                if (returnValue == 0)
                {
                    strcpy_s(pCntl->sFilterName, 255U, sFilterName);
                }
                else
                {
                    UnblockCicodeInteger(codeBlock, returnValue, returnValue, 0);
                }

                result = returnValue;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks an order-by key string by lexing it into token groups. Each group must be a token of
    /// type 123, then 257, optionally 44 followed by a 259 token whose integer is 0 or 1, and
    /// finally 125. Returns 1 when every group fits, including a string with no tokens, and 0
    /// otherwise or when LexCreate fails.
    /// </summary>
    internal unsafe static byte ValidateOrderByKey(sbyte* sOrdbyKey)
    {
        short hTab;
        byte result = 0;

        hTab = LexCreate(sOrdbyKey, 1);
        if (hTab >= 0)
        {
            result = 1;
            // result doubles as the loop guard. It is set to 0 at the start of each group and back
            // to 1 only when the group closes, so any break leaves 0. The loop ends when LexNext
            // returns 0.
            while (result != 0 && LexNext(hTab) != 0)
            {
                result = 0;
                if (_LexTable[hTab].nType != 123)
                {
                    break;
                }
                if (LexNext(hTab) != 257)
                {
                    break;
                }
                // Without the optional part, the token just read is the one that must be 125, so
                // no extra LexNext is made before the check at the group end.
                if (LexNext(hTab) == 44)
                {
                    if (LexNext(hTab) != 259)
                    {
                        break;
                    }
                    int sortDirection = _LexTable[hTab].nInt;
                    if (sortDirection != 0 && sortDirection != 1)
                    {
                        break;
                    }
                    // Advances past the direction value to the token that is checked for 125
                    // below.
                    LexNext(hTab);
                }
                if (_LexTable[hTab].nType != 125)
                {
                    break;
                }
                result = 1;
            }
            // Runs on every path once LexCreate succeeded, including the early breaks.
            LexFree(hTab);
        }

        return result;
    }

    /// <summary>
    /// Walks the block's request records and updates their states and the block state. Records with
    /// bit 8 set are skipped. With bit 4 set, the record's cluster is mapped to a client
    /// transaction handle. Other nonzero states become 2, and a state of 0 stays 0.
    /// </summary>
    internal unsafe static void RefreshRequestStates(AlarmControlBlock* pCntl)
    {
        short uvIndex = 0;
        _REQUEST_INFO* uvReqInfo = (_REQUEST_INFO*)pCntl->cs;

        while (uvIndex < pCntl->nReqCnt && uvReqInfo != null)
        {
            if ((*(short*)((byte*)uvReqInfo + 2) & 8) == 0)
            {
                if ((*(short*)((byte*)uvReqInfo + 2) & 4) != 0)
                {
                    // A handle of -1 leaves the record with bit 4 set, so the next refresh tries
                    // it again.
                    short hTran = ClusterGetClientTranHnd(*(short*)uvReqInfo, ClusterServiceType.Request);
                    if (hTran != -1)
                    {
                        *(short*)((byte*)uvReqInfo + 2) = 12;
                        // The state becomes 12 while two bytes from offset 5 of the block are
                        // written with code 208. Example: state 4 becomes 12 here, then 2 if
                        // TranWrite returns 0. On a nonzero return the record stays 12, and bit 8
                        // makes later refreshes skip it.
                        if (TranWrite(hTran, 208, (void*)((byte*)pCntl + 5), sizeof(short), null) == 0)
                        {
                            *(short*)((byte*)uvReqInfo + 2) = 2;
                        }
                    }
                }
                else if (*(short*)((byte*)uvReqInfo + 2) != 0)
                {
                    *(short*)((byte*)uvReqInfo + 2) = 2;
                }
            }

            uvIndex++;
            uvReqInfo = (_REQUEST_INFO*)((byte*)uvReqInfo + 16);
        }

        // Only blocks with a view and without bit 8 in bState are set to state 2.
        if (pCntl->dvID != -1 && (pCntl->bState & 8) == 0)
        {
            pCntl->bState = 2;
        }
    }

    /// <summary>
    /// Handles a cancelled alarm list request. pInst carries the block handle as a pointer value,
    /// which is truncated to a short and resolved with cbHndToPtr. For a block whose first byte is
    /// nonzero, both the block state and the matching record's state become 2. Unknown handles and
    /// blocks whose first byte is zero are ignored.
    /// </summary>
    internal unsafe static void cbCancelAlarmListRes(short hTran, void* pInst)
    {
        var intPtr = (IntPtr)pInst;
        AlarmControlBlock* pCntl = cbHndToPtr((short)intPtr.ToInt32());
        _REQUEST_INFO* req_info;
        if (pCntl != null && *(byte*)pCntl != 0)
        {
            pCntl->bState = 2;
            req_info = cbFindRequestInfoByTranHnd(hTran, pCntl);
            if (req_info != null)
            {
                *(short*)((byte*)req_info + 2) = 2;
            }
        }
    }

    /// <summary>
    /// Resets a control block: record count Count, offset 0, page 1, display type Type, and zero
    /// category, priority, modes and nRecInPage. Raw offsets 181 and 211 are zeroed, offset 218
    /// gets bNoDraw, and 20 bytes from offset 187 are filled with 0xFF. The name and function are
    /// copied with capacities of 65 and 32 bytes including the terminator. dvID and the request
    /// records are not touched.
    /// </summary>
    internal unsafe static void InitializeControlBlock(AlarmControlBlock* pCntl, sbyte* sPage, short Count, short Type, byte bNoDraw, sbyte* sFunc)
    {
        pCntl->nNumRecs = Count;
        pCntl->nOffset = 0;
        pCntl->nStart = 1;
        pCntl->nDspType = Type;
        pCntl->nCategory = 0;
        pCntl->nOldPriority = 0;
        pCntl->nDspMode = 0;
        pCntl->xBeingEdited = 0;
        pCntl->pMarkerNames = null;
        *(int*)((byte*)pCntl + 181) = 0;
        *((sbyte*)pCntl + 211) = 0;
        *((byte*)pCntl + 218) = bNoDraw;
        pCntl->nRecInPage = 0;
        strcpy_s(pCntl->sName, 65U, sPage);
        strcpy_s(pCntl->sFunction, 32U, sFunc);
        pCntl->nSortMode = 0;
        memset((void*)((byte*)pCntl + 187), (int)byte.MaxValue, 20U);
    }

    /// <summary>
    /// Returns 1 only when the block has at least one request record and every record's state is 0
    /// or 2. A null block or zero records gives 0. For example, states {2, 0} give 1, while {2, 4}
    /// give 0 and stop at the 4.
    /// </summary>
    internal unsafe static byte cbIsAllStateReady(AlarmControlBlock* pCntl)
    {
        _REQUEST_INFO* uvReqInfo = null;
        short index = 0;
        byte valueToReturn = 0;

        if (pCntl != null)
        {
            uvReqInfo = (_REQUEST_INFO*)pCntl->cs;
            while (index < pCntl->nReqCnt && uvReqInfo != null)
            {
                if (*(short*)((byte*)uvReqInfo + 2) != 2 
                    && *(short*)((byte*)uvReqInfo + 2) != 0)
                {
                    valueToReturn = 0;
                    break;
                }
                else
                {
                    valueToReturn = 1;
                }

                ++index;
                uvReqInfo = (_REQUEST_INFO*)((byte*)uvReqInfo + 16);
            }
        }

        byte returnValue = valueToReturn;

        return returnValue;
    }

    /// <summary>
    /// Maps the transaction to its cluster and searches the block's records. A null block returns
    /// null without the lookup.
    /// </summary>
    internal unsafe static _REQUEST_INFO* cbFindRequestInfoByTranHnd(short hTran, AlarmControlBlock* pCntl)
    {
        _REQUEST_INFO* req_info;
        short hCluster = -1;
        if (pCntl != null)
        {
            hCluster = ClusterHndFromClientTranHnd(hTran);
            req_info = cbFindRequestInfoByCluster(hCluster, pCntl);
        }
        else
        {
            req_info = null;
        }
        return req_info;
    }

    /// <summary>
    /// Linear search for the first record whose leading short equals hCluster. Returns null for a
    /// null block, a cluster of -1, a null cs, or no match.
    /// </summary>
    internal unsafe static _REQUEST_INFO* cbFindRequestInfoByCluster(short hCluster, AlarmControlBlock* pCntl)
    {
        short i = 0;
        _REQUEST_INFO* req_info;
        if (pCntl != null && hCluster != -1)
        {
            req_info = (_REQUEST_INFO*)pCntl->cs;
            while (i < pCntl->nReqCnt && req_info != null)
            {
                if (*(short*)req_info == hCluster)
                {
                    return req_info;
                }
                i += 1;
                req_info = (_REQUEST_INFO*)((byte*)req_info + 16);
            }
        }
        return null;
    }

    internal unsafe static void cbCopyData(AlarmControlBlock* pCntl)
    {
    }

    /// <summary>
    /// Returns the state of the record for the transaction's cluster, or the block's bState when
    /// the cluster is -1 or has no record. pCntl must be non-null because both fallbacks read
    /// bState; the initial 2 is always overwritten.
    /// </summary>
    internal unsafe static short cbGetStateByTran(short hTran, AlarmControlBlock* pCntl)
    {
        short state = 2;
        _REQUEST_INFO* req_info;
        short hCluster;

        req_info = null;
        hCluster = ClusterHndFromClientTranHnd(hTran);
        if (hCluster != -1)
        {
            req_info = cbFindRequestInfoByCluster(hCluster, pCntl);
            if (req_info != null)
            {
                state = *(short*)((byte*)req_info + 2);
            }
            else
            {
                state = pCntl->bState;
            }
        }
        else
        {
            state = pCntl->bState;
        }
        return state;
    }

    /// <summary>
    /// Writes state into the record for the transaction's cluster. Nothing happens when the cluster
    /// is -1, the block is null, or no record matches.
    /// </summary>
    internal unsafe static void cbSetStateByTran(short hTran, AlarmControlBlock* pCntl, short state)
    {
        _REQUEST_INFO* req_info;
        short hCluster;

        req_info = null;
        hCluster = ClusterHndFromClientTranHnd(hTran);
        if (hCluster != -1 && pCntl != null)
        {
            req_info = cbFindRequestInfoByCluster(hCluster, pCntl);
            if (req_info != null)
            {
                *(short*)((byte*)req_info + 2) = state;
            }
        }
    }

    /// <summary>
    /// Returns 1 if any record's state shares a bit with state or equals it. The equality test is
    /// what lets 0 match, since 0 shares no bits. Passing 4 matches records in state 4 or 12, while
    /// passing 0 matches only records in state 0.
    /// </summary>
    internal unsafe static byte AlmcbIsAnyState(AlarmControlBlock* pCntl, short state)
    {
        _REQUEST_INFO* uvReqInfo = null;
        short index = 0;
        byte valueToReturn = 0;

        if (pCntl != null)
        {
            uvReqInfo = (_REQUEST_INFO*)pCntl->cs;
            while (index < pCntl->nReqCnt && uvReqInfo != null)
            {
                if ((*(short*)((byte*)uvReqInfo + 2) & state) != 0 || *(short*)((byte*)uvReqInfo + 2) == state)
                {
                    valueToReturn = 1;
                    break;
                }

                ++index;
                uvReqInfo = (_REQUEST_INFO*)((byte*)uvReqInfo + 16);
            }
        }

        return valueToReturn;
    }

    // STL wrapper interceptions

    internal unsafe static char* WideMemCopy(char* _S1, char* _S2, uint _N)
    {
        // _N counts 16-bit characters, so the byte count is _N * 2; 5 characters copy 10 bytes.
        // Overlapping ranges need wmemmove.
        char* result = (char*) memcpy((void*)_S1, (void*)_S2, _N * 2U);
        return result;
    }

    internal unsafe static char* wmemmove(char* _S1, char* _S2, uint _N)
    {
        // Uses the same character-to-byte scaling as WideMemCopy, but through memmove, so
        // overlapping ranges are handled.
        char* result = (char*)memmove((void*)_S1, (void*)_S2, _N * 2U);
        return result;
    }

    internal unsafe static char* WideCopyChars(char* _First1, char* _First2, uint _Count)
    {
        // _Count is a character count, not a byte count.
        char* result = WideMemCopy(_First1, _First2, _Count);
        return result;
    }

    internal unsafe static char* WideMoveChars(char* _First1, char* _First2, uint _Count)
    {
        char* result = wmemmove(_First1, _First2, _Count);
        return result;
    }

    /// <summary>
    /// Copies exactly one 16-bit character.
    /// </summary>
    internal unsafe static void CopyWideChar(char* _Left, char* _Right)
    {
        *(short*)_Left = *(short*)_Right;
    }

    internal unsafe static sbyte* CopyBytes(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        // Plain byte copy; overlapping ranges must go through MoveBytes instead.
        sbyte* result = (sbyte*)memcpy((void*)_First1, (void*)_First2, _Count);
        return result;
    }

    internal unsafe static sbyte* MoveBytes(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        sbyte* result = (sbyte*)memmove((void*)_First1, (void*)_First2, _Count);
        return result;
    }

    internal unsafe static sbyte* FillBytes(sbyte* _First, uint _Count, sbyte _Ch)
    {
        // Returns _First, since memset returns its destination.
        return (sbyte*)memset((void*)_First, (int)_Ch, _Count);
    }

    internal unsafe static void CopyByte(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    internal unsafe static void ThrowRuntimeError(std.runtime_error* _This)
    {
        // ThrowSystemError and ThrowIosFailure cast down to this routine, so all three end in
        // DestroyException.
        DestroyException((std.exception*)_This);
    }

    [SpecialName]
    internal unsafe static std.locale* AssignLocale(std.locale* _This, std.locale* _Right)
    {
        *(int*)_This = *(int*)_Right;
        ReleaseLocaleFacet(*(std.locale.facet**)_This);
        return _This;
    }

    internal unsafe static void ThrowSystemError(std.system_error* _This)
    {
        ThrowRuntimeError((std.runtime_error*)_This);
    }

    internal unsafe static void ThrowIosFailure(std.ios_base.failure* _This)
    {
        ThrowSystemError((std.system_error*)_This);
    }

    internal unsafe static ATL.CAtlException* SetAtlExceptionHResult(ATL.CAtlException* _This, int hr)
    {
        // Stores the HRESULT and returns the same object for chaining.
        _This->m_hr = hr;
        return _This;
    }

    internal unsafe static int ReleaseCriticalSection(ATL.CComCriticalSection* _This)
    {
        // Always returns 0 after deleting the critical section.
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)_This);
        return 0;
    }

    [SpecialName]
    internal unsafe static ATL.HandleRef* AssignHandleRef(ATL.HandleRef* _This, ATL.HandleRef* lp)
    {
        // Hands the interface pointer held in lp's first field to AttachRefHandle and returns
        // _This for chaining.
        AttachRefHandle((ATL.RefHandleBase*)_This, *(IUnknown**)lp);
        return _This;
    }

    [SpecialName]
    internal unsafe static ATL.HandleRefPair* AssignHandleRefPair(ATL.HandleRefPair* _This, ATL.HandleRefPair* lp)
    {
        // Hands the interface pointer held in lp's first field to AttachUnknown and returns _This
        // for chaining.
        AttachUnknown((ATL.ReleasableHandle*)_This, *(IUnknown**)lp);
        return _This;
    }

    internal unsafe static void ReleaseReleasableHandle(ATL.ReleasableHandle* _This)
    {
        ReleaseHandleBase((ATL.ReleasableHandleBase*)_This);
    }

    [SpecialName]
    internal unsafe static ATL.CComBSTR* AssignBstr(ATL.CComBSTR* _This, ATL.CComBSTR* src)
    {
        // Replaces m_str with a fresh copy of src's string. If src had a string but the copy came
        // back null, the allocation is treated as failed and ThrowAtlHResult is raised. An empty
        // src leaves m_str null without an error.
        _This->m_str = CopyBstr(src);
        if (!IsBstrEmpty(src) && IsBstrEmpty(_This))
        {
            ThrowAtlHResult(-2147024882);
        }
        return _This;
    }

    internal unsafe static char* CopyBstr(ATL.CComBSTR* _This)
    {
        char* result;
        // An empty source yields null. Otherwise a new BSTR of the same byte length is allocated
        // and filled, so embedded zero characters are kept.
        if (IsBstrEmpty(_This))
        {
            result = null;
        }
        else if (_This->m_str != null)
        {
            result = SysAllocStringByteLen((sbyte*)_This->m_str, SysStringByteLen(_This->m_str));
        }
        else
        {
            result = SysAllocStringByteLen(null, 0U);
        }
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsBstrEmpty(ATL.CComBSTR* _This)
    {
        // Only a null m_str counts as empty; an allocated zero-length string does not.
        return _This->m_str == null;
    }

    [SpecialName]
    internal unsafe static ATL.CComVariant* AssignVariant(ATL.CComVariant* _This, ATL.CComVariant* varSrc)
    {
        *(short*)_This = 0;
        // The first 16-bit field of the target is cleared before the copy; a failed copy throws.
        CopyVariantOrThrow(_This, (tagVARIANT*)varSrc);
        return _This;
    }

    internal unsafe static int CopyVariant(ATL.CComVariant* _This, tagVARIANT* pSrc)
    {
        int result = VariantCopy((tagVARIANT*)_This, pSrc);
        return result;
    }

    internal unsafe static void CopyVariantOrThrow(ATL.CComVariant* _This, tagVARIANT* pSrc)
    {
        int num = CopyVariant(_This, pSrc);
        // On a negative HRESULT, the target's first short is set to 10 and the HRESULT is stored
        // at byte offset 8 before the throw. The target therefore holds the error code when
        // ThrowAtlHResult runs.
        if (num < 0)
        {
            *(short*)_This = 10;
            *((int*)_This + 2) = num;
            ThrowAtlHResult(num);
        }
    }

    [SpecialName]
    internal unsafe static CHandle* AssignHandle(CHandle* _This, CHandle* h)
    {
        // Moves the handle. DetachHandle zeroes h's m_h, so afterwards only _This refers to the
        // handle.
        _This->m_h = (void*)0;
        SetHandleValue(_This, DetachHandle(h));
        return _This;
    }

    internal unsafe static void SetHandleValue(CHandle* _This, void* h)
    {
        _This->m_h = h;
    }

    internal unsafe static void* DetachHandle(CHandle* _This)
    {
        void* result;
        // The handle is returned and m_h zeroed, so the caller takes over the handle.
        void* tgtObj = (_This->m_h);
        _This->m_h = (void*)0;
        result = tgtObj;
        return result;
    }

    internal unsafe static ATL.CAtlReleaseManagedClassFactories* GetManagedClassFactoryReleaser(ATL.CAtlReleaseManagedClassFactories* _This)
    {
        // Returns the same pointer unchanged.
        return _This;
    }

    [SpecialName]
    internal unsafe static CRegKey* AssignRegKey(CRegKey* _This, CRegKey* key)
    {
        _This->m_hKey = null;
        _This->m_hkParent = key->m_hkParent;
        _This->m_dwAccess = key->m_dwAccess;
        // DetachRegKeyHandle empties key, leaving it with no handle, no parent and a zero access
        // mask.
        AttachRegKeyHandle(_This, DetachRegKeyHandle(key));
        return _This;
    }

    internal unsafe static HKEY__* DetachRegKeyHandle(CRegKey* _This)
    {
        HKEY__* result;
        HKEY__* tgtObj = (_This->m_hKey);
        _This->m_hKey = null;
        _This->m_hkParent = null;
        _This->m_dwAccess = 0;
        result = tgtObj;
        return result;
    }

    internal unsafe static void AttachRegKeyHandle(CRegKey* _This, HKEY__* hKey)
    {
        // Stores hKey and resets the parent and access mask to null and 0.
        _This->m_hKey = hKey;
        _This->m_hkParent = null;
        _This->m_dwAccess = 0;
    }

    internal unsafe static short UsrAlarmDisplay(short hAn, short Count, short Type, sbyte* sCluster, byte bNoDraw, sbyte* sFunc)
    {
        // Differs from UsrAlarmDisplayLast only in the fourth argument to
        // AlarmCurrentPageAlarmDisplayViewer: 0 here, 1 there. The viewer's return value is passed
        // through.
        short returnValue = AlarmCurrentPageAlarmDisplayViewer(hAn, Count, Type, 0, sCluster, bNoDraw, sFunc);
        return returnValue;
    }

    internal unsafe static short UsrAlarmDisplayLast(short hAn, short Count, short Type, sbyte* sCluster, byte bNoDraw, sbyte* sFunc)
    {
        short returnValue = AlarmCurrentPageAlarmDisplayViewer(hAn, Count, Type, 1, sCluster, bNoDraw, sFunc);
        return returnValue;
    }

    internal unsafe static short UsrAlarmDisplayClusterAdd(short hAn, sbyte* sCluster)
    {
        short result = AlarmCurrentPageAlarmDisplayClusterAdd(hAn, sCluster);
        // The result is trapped with a second argument of 0 and also returned.
        // UsrAlarmDisplayClusterRemove does the same.
        UsrErrTrap(result, 0);
        return result;
    }

    internal unsafe static short UsrAlarmDisplayClusterRemove(short hAn, sbyte* sCluster)
    {
        short result = AlarmCurrentPageAlarmDisplayClusterRemove(hAn, sCluster);
        UsrErrTrap(result, 0);
        return result;
    }

    /// <summary>
    /// Returns one property of the alarm display for animation hAn on the current page, or 0 with
    /// an error trapped. Disabled or unsupported alarms trap 284. A missing window, an hAn outside
    /// 0..MaxAnimation, an unknown block, or a Type outside 0-3, 7-9, 11 and 12 traps 274.
    /// </summary>
    internal unsafe static int UsrAlarmGetInfo(short hAn, short Type)
    {
        short error = 0;
        AlarmControlBlock* pCntl;
        int result = 0;
        if (AlarmDisableFlag != 0 || nAlarmSupport == 0)
        {
            error = 284;
        }
        else if (UserInstWnd == -1 || hAn < 0 || hAn >= MaxAnimation + 1)
        {
            error = 274;
        }
        else
        {
            if (hAn == 0)
            {
                // hAn 0 is replaced by DspCursorWhere's result plus 1; for example, 4 gives
                // animation 5.
                hAn = (short)(DspCursorWhere(UserInstWnd) + 1);
            }
            // The page name starts one byte into the page record returned by PageHndToPtr.
            sbyte* pageName = (sbyte*)PageHndToPtr(UserInstWnd) + 1;
            pCntl = cbFind(UserInstWnd, pageName, hAn);
            if (pCntl != null)
            {
                switch (Type)
                {
                case 0:
                case 1:
                case 2:
                case 3:
                case 7:
                case 8:
                case 9:
                case 11:
                case 12:
                    // The value is read at once when the block state is 1 or the running code has
                    // type 6. Otherwise CBCheckState decides: 0 traps 282, and any other value
                    // returns 0 without an error.
                    if (pCntl->bState == 1 || CodeHndToPtr(CodeCurrHnd())->nCodeType == 6)
                    {
                        result = cbGetItemFromPage(pCntl, Type);
                    }
                    else if (CBCheckState(pCntl, Type) == 0)
                    {
                        error = 282;
                    }
                    break;
                case 4:
                case 5:
                case 6:
                case 10:
                default:
                    error = 274;
                    break;
                }
            }
            else
            {
                error = 274;
            }
        }

        if (0 != error)
        {
            UsrErrTrap(error, 0);
        }

        return result;
    }

    /// <summary>
    /// Maps an info type to a field of the block. Types 4, 5, 6 and 10, and unknown types, return
    /// 0.
    /// </summary>
    internal unsafe static int cbGetItemFromPage(AlarmControlBlock* pCntl, short nType)
    {
        int returnValue = 0;
        switch (nType)
        {
        case 0:
            {
                returnValue = pCntl->nStart;
                break;
            }
        case 1:
            {
                returnValue = pCntl->nOffset;
                break;
            }
        case 2:
            {
                returnValue = pCntl->nCategory;
                break;
            }
        case 3:
            {
                returnValue = pCntl->nDspType;
                break;
            }
        case 4:
        case 5:
        case 6:
            {
                break;
            }
        case 7:
            {
                returnValue = pCntl->nOldPriority;
                break;
            }
        case 8:
            {
                returnValue = pCntl->nDspMode;
                break;
            }
        case 9:
            {
                returnValue = pCntl->nSortMode;
                break;
            }
        case 10:
            {
                break;
            }
        case 11:
            {
                returnValue = pCntl->nRecInPage;
                break;
            }
        case 12:
            {
                // Type 12 packs two flags. Bit 0 is set when sFilterName is non-empty, and bit 1
                // when the adaptor reports a row filter for nLexID; with both set the result is 3.
                var filterNameValue = (pCntl->sFilterName[0] == 0) ? 0 : 1;
                returnValue = (filterNameValue);
                var hasFilter = LegacyAdaptor.Instance.HasRowFilter(pCntl->nLexID);
                short rowFilter = hasFilter ? (short)2 : (short)0;

                returnValue |= rowFilter;
                break;
            }
        }
        
        return returnValue;
    }

    internal unsafe static void UnblockCicodeString(short hCode, sbyte* result, short error, byte halt)
    {
        // The string result is stored under type 7 before any error is trapped. CodeReady comes
        // last, after the result and error are set.
        CodeResult(hCode, 7, result);
        if (error != 0)
        {
            UsrErrTrapByHandle(error, (short)((halt != 0) ? 1 : 0), hCode);
        }
        CodeReady(hCode);
    }

    internal static void ManagedUnblockCicode(UnblockCicodeArgs args)
    {
        // Halt true becomes 1 and false becomes 0; the other arguments pass through unchanged.
        UnblockCicodeInteger(args.CicodeHandle, args.Result, args.Error, (byte)(args.Halt ? 1 : 0));
    }

    /// <summary>
    /// Counts alarms of the given type that match filterCriteria, using a data view count with
    /// errors trapped. iCachedMode 0 selects blocking, and any other value selects non-blocking.
    /// Returns RecordCount, or -1 when no results object came back. A cancelled count still returns
    /// its RecordCount but also traps 274.
    /// </summary>
    internal unsafe static int UsrAlarmCount(short type, sbyte* filterCriteria, int iKeepAliveSeconds, int iCachedMode)
    {
        IAlarmCountResults resultsObject = null;
        AlarmCountBlock.Mode blockMode = (iCachedMode == 0) ? AlarmCountBlock.Mode.Blocking : AlarmCountBlock.Mode.NonBlocking;
        resultsObject = AlarmCountGetTypeWithBlockModeAndErrorMode(type, filterCriteria, "", "", "", iKeepAliveSeconds, blockMode, AlarmCountError.Mode.ModeErrorTrap, AlarmCountType.DataView);

        int returnValue = ((object) resultsObject != null) ? resultsObject.RecordCount : -1;
        
        if (resultsObject != null)
        {
            if (resultsObject.CountState == DataCountState.Cancelled)
            {
                UsrErrTrap(274, 0);
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Creates an alarm count query and reads its result. Only types 0-4, 11 and 12 create a query;
    /// other types leave queryID at -1 and set 274. The keep-alive is passed in milliseconds, so 30
    /// seconds becomes 30000.
    /// </summary>
    internal unsafe static IAlarmCountResults AlarmCountGetTypeWithBlockModeAndErrorMode(short type, sbyte* filterCriteria, string fields, string orderKeys, string clusterNames, int iKeepAliveSeconds, AlarmCountBlock.Mode blockMode, AlarmCountError.Mode errorMode, AlarmCountType countType)
    {
        short error = 0;
        IAlarmCountResults resultsObject = null;

        resultsObject = null;
        short queryID = -1;

        if (AlarmDisableFlag != 0 || nAlarmSupport == 0)
        {
            error = 284;
        }
        else
        {
            switch (type)
            {
            case 0:
            case 1:
            case 2:
            case 3:
            case 4:
            case 11:
            case 12:
                queryID = (short)LegacyAdaptor.Instance.AlarmCountCreate(type, new String(filterCriteria),
                    fields,
                    orderKeys,
                    clusterNames,
                    iKeepAliveSeconds * 1000, countType);
                break;
            }

            if (queryID != -1)
            {
                // The flag starts true and is read back after AlarmCountRead.
                var blockForResults = true;
                // Check if the count is ready
                resultsObject = LegacyAdaptor.Instance.AlarmCountRead(queryID, ref blockForResults);
                // When AlarmCountRead clears the flag, blocking mode obtains a CodeBlock handle
                // and passes it with the query to AlarmCountBlock. A handle of -1 discards the
                // results and sets 282. Non-blocking mode sets 345 but keeps the results object.
                if (!blockForResults)
                {
                    if (blockMode == AlarmCountBlock.Mode.Blocking)
                    {
                        short blockingFunctionHandle = CodeBlock();
                        if (blockingFunctionHandle == -1)
                        {
                            resultsObject = null;
                            error = 282;
                        }
                        else
                        {
                            LegacyAdaptor.Instance.AlarmCountBlock(queryID, blockingFunctionHandle);
                        }
                    }
                    else
                    {
                        error = 345;
                    }
                }
            }
            else
            {
                error = 274;
            }
        }

        // Errors are trapped only in ModeErrorTrap; in any other mode the error code is dropped
        // and only the returned results object reaches the caller.
        if (error !=0 && errorMode == AlarmCountError.Mode.ModeErrorTrap)
        {
            UsrErrTrap(error, 0);
        }

        return resultsObject;
    }

    /// <summary>
    /// Returns the record count for the alarm display of animation hAn, looked up on the current
    /// page and then globally. hAn must be 1..MaxAnimation; 0 is rejected here, unlike in
    /// UsrAlarmGetInfo. Errors return -1 after trapping. When the adaptor clears the blocking flag,
    /// 345 is trapped but the count it returned is still passed back.
    /// </summary>
    internal unsafe static int UsrAlarmCountList(short hAn)
    {
        short returnValue = 0;
        AlarmControlBlock* pCntl;
        int count = -1;
        if (AlarmDisableFlag != 0 || nAlarmSupport == 0)
        {
            returnValue = 284;
        }
        else if (UserInstWnd == -1 || hAn < 1 || hAn >= MaxAnimation + 1)
        {
            returnValue = 274;
        }
        else
        {
            sbyte* pageName = (sbyte*)PageHndToPtr(UserInstWnd) + 1;
            pCntl = cbFind(UserInstWnd, pageName, hAn);
            if (pCntl == null)
            {
                pCntl = cbFindGlobal(UserInstWnd, hAn);
            }
            if (pCntl != null)
            {
                var blocking = false;
                count = LegacyAdaptor.Instance.AlarmCountReadAn(pCntl->dvID, ref blocking);
                if (!blocking) // Not blocking 
                {
                    returnValue = 345;
                }
            }
            else
            {
                returnValue = 274;
            }
        }

        if (returnValue != 0)
        {
            UsrErrTrap(returnValue, 0);
        }
        return count;
    }

    internal static Tuple<short, short> CreateHandleEventPair(short hnd, short nEvent)
    {
        // A pair is built only for events 9, 1024 and 1025 with a handle other than -1. Anything
        // else returns null; for example, (3, 1026) gives null.
        if (hnd != -1 && (nEvent == 9 || (nEvent >= 1024 && nEvent <= 1025)))
        {
            return Tuple.Create(hnd, nEvent);
        }
        return null;
    }

}
