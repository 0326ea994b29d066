/*
 * Manages the array of alarm control blocks, each 522 bytes. The slot count is read from the table
 * header at _hControlBlock * 67 + 33, and each slot's first byte marks it in use. Handle and
 * search helpers map a window, page name and line number to a block. The paging methods move a
 * block's start offset at 84 and page number at 88 by the page size at 78, while cbFree and
 * ReleatelviBexControlBlocks tear blocks down. Once ReleatelviBexControlBlocks has cleared
 * _ControlBlock, later lookups find nothing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Torleren.Platform.Logging;
using JaldeMex.Alarm.Client.Adaptor;

    internal partial class Module1
    {
        /// <summary>
        /// Returns null for a negative or out-of-range handle or an unused slot. For example,
        /// handle 3 maps to byte 1566 of the array.
        /// </summary>
        internal static unsafe AlarmControlBlock* cbHndToPtr(short hCntl)
        {
            if (TblGetTable() != null && _ControlBlock != null && 0 <= _hControlBlock && 0 <= hCntl &&
                hCntl < Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33) &&
                *(byte*)((IntPtr)_ControlBlock + hCntl * 522) != 0)
            {
                return (AlarmControlBlock*)((IntPtr)_ControlBlock + hCntl * 522);
            }
            return null;
        }

        // Called when an alarm view has finished refreshing
        internal static unsafe void OnAlarmViewRefreshComplete(DisplayViewReadyEventArgs eventArgs)
        {
            // Notifications are ignored while the system is exiting or aborting, so no block is
            // touched then.
            if (IsSysExiting() != 0 || IsSysAborting() != 0)
            {
                return;
            }

            if ((object)eventArgs != null)
            {
                // A stale handle gives null and the notification is dropped without a log entry;
                // only a null argument is logged.
                AlarmControlBlock* pCntl = cbHndToPtr(eventArgs.ControlHandle);

                if (pCntl != null)
                {
                    AlarmViewListDisplayPost(pCntl);
                }
            }
            else
            {
                Logger.Write("An unexpected null reference of AlarmViewReadyEventArgs is received.", 0, TraceEventType.Error, new string(OnAlarmViewRefreshComplete_ModuleName));
            }
        }

        /// <summary>
        /// Writing a zero byte at offset 263 ends the filter name string there. An unresolved
        /// handle does nothing.
        /// </summary>
        internal static unsafe void ClearAlarmFilterName(ClearAlarmFilterNameArgs args)
        {
            AlarmControlBlock* pCntl = cbHndToPtr(args.AlarmControlBlockHandle);

            if (pCntl != null)
            {
                // Clear out alarm filter name
                *((sbyte*)((IntPtr)pCntl + 263)) = 0;
            }
        }

        /// <summary>
        /// Closes and frees every in-use slot, then destroys the table and clears _ControlBlock.
        /// After that, cbHndToPtr, cbFind, cbFindEach, cbFindGlobal, cbProcPageSetQuery and cbFree
        /// find no blocks.
        /// </summary>
        internal static unsafe void ReleatelviBexControlBlocks()
        {
            AlarmControlBlock* pCntl = _ControlBlock;
            short numAlloc = Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33);
            for (short hAlloc = 0; hAlloc < numAlloc; hAlloc++, pCntl = (AlarmControlBlock*)((IntPtr)pCntl + 522))
            {
                if (*(byte*)pCntl != 0)
                {
                    // CloseControlBlock runs before cbFreeAlarmCB, while the block's contents are
                    // still in place.
                    CloseControlBlock(pCntl);
                    cbFreeAlarmCB(pCntl);
                }
            }

            TblDestroy(_hControlBlock);
            _ControlBlock = null;
        }

        /// <summary>
        /// Returns the first in-use block for the window whose page name at offset 13 matches
        /// case-insensitively and whose line range covers hAn. The range starts at the short at
        /// offset 3 and spans the count at offset 78, so start 10 and count 5 match hAn 10 to 14.
        /// </summary>
        internal static unsafe AlarmControlBlock* cbFind(short hWin, sbyte* sPage, short hAn)
        {
            if (_ControlBlock != null)
            {
                AlarmControlBlock* pCntl = _ControlBlock;
                for (short hAlloc = Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33); hAlloc != 0; hAlloc--, pCntl = (AlarmControlBlock*)((IntPtr)pCntl + 522))
                {
                    if (*(byte*)pCntl != 0 &&
                        *(short*)((IntPtr)pCntl + 1) == hWin &&
                        stricmp((sbyte*)((IntPtr)pCntl + 13), sPage) == 0 &&
                        *(short*)((IntPtr)pCntl + 3) <= hAn &&
                        *(short*)((IntPtr)pCntl + 3) + *(short*)((IntPtr)pCntl + 78) > hAn)
                    {
                        return pCntl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Iterates the blocks of one window: pass null to get the first, then pass each result
        /// back to get the next; null ends the walk.
        /// </summary>
        internal static unsafe AlarmControlBlock* cbFindEach(short hWin, AlarmControlBlock* pCntl)
        {
            if (_ControlBlock == null)
            {
                return null;
            }

            short hAlm = Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33);
            pCntl = pCntl != null ? (AlarmControlBlock*)((IntPtr)pCntl + 522) : _ControlBlock;
            // The end pointer is the address just past the last slot, so a previous block in the
            // last slot ends the walk at once.
            while ((IntPtr)pCntl != (IntPtr)_ControlBlock + hAlm * 522)
            {
                if (*(byte*)pCntl != 0 && *(short*)((IntPtr)pCntl + 1) == hWin)
                {
                    return pCntl;
                }
                pCntl = (AlarmControlBlock*)((IntPtr)pCntl + 522);
            }
            return null;
        }

        /// <summary>
        /// Unlike cbFind, hAn must equal the start line exactly, and the byte at offset 94 must
        /// equal the global control value.
        /// </summary>
        internal static unsafe AlarmControlBlock* cbFindGlobal(short hWin, short hAn)
        {
            if (_ControlBlock != null)
            {
                AlarmControlBlock* pCntl = _ControlBlock;
                for (short hAlloc = Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33); hAlloc != 0; hAlloc--, pCntl = (AlarmControlBlock*)((IntPtr)pCntl + 522))
                {
                    if (*(byte*)pCntl != 0 &&
                        *(short*)((IntPtr)pCntl + 1) == hWin &&
                        *(short*)((IntPtr)pCntl + 3) == hAn &&
                        *(byte*)((IntPtr)pCntl + 94) == (byte)ALMDOC_TYPEMAINTFOCUS.ALMDOC_TYPEMAINTFOCUS_GLOBALCONTROL)
                    {
                        return pCntl;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the query function on every matching block of the page. The result is 0 unless some
        /// block failed, in which case the last nonzero code wins. A null function name or an empty
        /// block array also gives 0.
        /// </summary>
        internal static unsafe short cbProcPageSetQuery(short hWin, sbyte* sPage, sbyte* sFuncName, sbyte* sArgs, short bAlways)
        {
            short retVal = 0; // OK
            short ret;
            if (_ControlBlock != null && sFuncName != null)
            {
                AlarmControlBlock* pCntl = _ControlBlock;
                for (short hAlloc = Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33); hAlloc > 0; hAlloc--, pCntl = (AlarmControlBlock*)((IntPtr)pCntl + 522))
                {
                    if (*(byte*)pCntl != 0 &&
                        *(short*)((IntPtr)pCntl + 1) == hWin &&
                        stricmp((sbyte*)((IntPtr)pCntl + 13), sPage) == 0)
                    {
                        ret = cbSetQueryFunction(pCntl, sFuncName, sArgs, bAlways);

                        // Only return errors
                        if (ret != 0)
                        {
                            retVal = ret;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Refreshes request states first, then moves forward one page with no upper bound check;
        /// offset 20 with page size 10 becomes 30, and the page number rises by one. The second
        /// argument is not used, and the result is always 0.
        /// </summary>
        internal static unsafe short cbNextPage(AlarmControlBlock* pCntl, int @null)
        {
            if (pCntl != null)
            {
                RefreshRequestStates(pCntl);

                // Perform page change
                *(int*)((IntPtr)pCntl + 84) = *(int*)((IntPtr)pCntl + 84) +
                    *(short*)((IntPtr)pCntl + 78);
                *(short*)((IntPtr)pCntl + 88) = (short)(*(short*)((IntPtr)pCntl + 88) + 1);
            }
            return 0;
        }

        /// <summary>
        /// A step below zero is clamped to the first page: offset 5 with page size 10 gives -5,
        /// which is reset to 0 with page number 1.
        /// </summary>
        internal static unsafe short cbPrevPage(AlarmControlBlock* pCntl, int @null)
        {
            if (pCntl != null)
            {
                RefreshRequestStates(pCntl);

                // Perform page change
                *(int*)((IntPtr)pCntl + 84) = *(int*)((IntPtr)pCntl + 84) -
                    *(short*)((IntPtr)pCntl + 78);
                *(short*)((IntPtr)pCntl + 88) = (short)(*(short*)((IntPtr)pCntl + 88) - 1);

                // Don't go off the top!!
                if (*(int*)((IntPtr)pCntl + 84) < 0)
                {
                    *(int*)((IntPtr)pCntl + 84) = 0;
                    *(short*)((IntPtr)pCntl + 88) = 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Idles each matching block, zeroes the shorts at 80 and 82 and releases its view handle,
        /// but leaves the in-use byte set, so the slot stays allocated.
        /// </summary>
        internal static unsafe void cbFree(short hWin, sbyte* sPage)
        {
            if (_ControlBlock != null)
            {
                AlarmControlBlock* pCntl = _ControlBlock;
                for (short hAlloc = Marshal.ReadInt16((IntPtr)TblGetTable(), _hControlBlock * 67 + 33); hAlloc > 0; hAlloc--, pCntl = (AlarmControlBlock*)((IntPtr)pCntl + 522))
                {
                    if (*(byte*)pCntl != 0 &&
                        *(short*)((IntPtr)pCntl + 1) == hWin &&
                        stricmp((sbyte*)((IntPtr)pCntl + 13), (sbyte*)sPage) == 0)
                    {
                        cbSetStateIdle(pCntl);
                        *(short*)((IntPtr)pCntl + 82) = 0;
                        *(short*)((IntPtr)pCntl + 80) = 0;
                        // Resetting the handle to -1 after deletion keeps a second cbFree on the
                        // same page from deleting it again.
                        if (-1 != Marshal.ReadInt16((IntPtr)pCntl, 261))
                        {
                            LegacyAdaptor.Instance.DeleteViewHnd(Marshal.ReadInt16((IntPtr)pCntl, 261));
                            Marshal.WriteInt16((IntPtr)pCntl, 261, (short)-1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a 1-based page number to a start offset, so page 3 with page size 10 gives
        /// offset 20. A page of zero or less forces the first page, and larger pages are taken as
        /// given with no upper bound. The refresh is skipped when nothing changed.
        /// </summary>
        internal static unsafe short cbSetPage(AlarmControlBlock* pCntl, int nInput)
        {
            short page = (short)nInput; // WORD to short

            // Check to see if we are already there(might be CTL+End on last page)
            if (page != *(short*)((IntPtr)pCntl + 88))
            {
                if (page > 0)
                {
                    // Leap to requested page
                    *(short*)((IntPtr)pCntl + 88) = page;
                    *(int*)((IntPtr)pCntl + 84) = (page - 1) * *(short*)((IntPtr)pCntl + 78);
                }
                else if (*(short*)((IntPtr)pCntl + 88) == 1 && *(int*)((IntPtr)pCntl + 84) == 0)
                {
                    // Already on first page
                    return 0;
                }
                else
                {
                    // Force first page
                    *(short*)((IntPtr)pCntl + 88) = 1;
                    *(int*)((IntPtr)pCntl + 84) = 0;
                }

                RefreshRequestStates(pCntl);
            }
            return 0;
        }
    }
