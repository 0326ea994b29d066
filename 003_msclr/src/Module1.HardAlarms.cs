/*
 * Holds the shared machinery for hardware alarm queues: counting and walking the queues, mapping
 * devices to their runtime records and moving an instance between queues. It also dispatches
 * record-id messages to the acknowledge, silence and unsilence handlers and formats a line for a
 * hardware alarm. Queue headers sit 107 bytes apart from GetQueBase, with the first element
 * pointer at offset 0 and a count at offset 12, and each instance links to the next through its
 * first int. InsertAlarmIntoQueue writes an instance's state at offset 26, so callers in these
 * files copy that state to offset 28 only after it returns. Small helpers for categories, fonts,
 * local ids and priorities follow.
 */
using System;
using System.Runtime.InteropServices;

    internal partial class Module1
    {
        // Find out how many currently active alarms of a certain type are in the runtime
        internal static unsafe short AlmHardActive(short Type)
        {
            // Type 5 falls through to type 6, so type 5 counts acked active, unacked active and
            // unacked alarms, while type 6 counts only the last two. Other types give 0, and each
            // int count is truncated to short.
            short Size = 0;
            switch (Type)
            {
                case 5:
                    Size += (short)Marshal.ReadInt32((IntPtr)GetQueBase(), hQueueAckedActive * 107 + 12);
                    goto case 6;

                case 6:
                    Size += (short)(Marshal.ReadInt32((IntPtr)GetQueBase(), hQueueUnackedActive * 107 + 12) +
                        Marshal.ReadInt32((IntPtr)GetQueBase(), hQueueUnacked * 107 + 12));
                    break;
            }
            return Size;
        }

        // Select the first queue for the alarm type
        internal static unsafe HARDALMRUNTIME* FindFirstAlarm(short Type, short* AlarmList)
        {
            // Types 7, 8 and 14 start at hQueueAckedActive, hQueueDisabled and hQueueUnacked;
            // every other type starts at hQueueUnackedActive.
            switch (Type)
            {
                case 7:
                    *AlarmList = hQueueAckedActive;
                    break;

                case 8:
                    *AlarmList = hQueueDisabled;
                    break;

                case 14:
                    *AlarmList = hQueueUnacked;
                    break;

                default:
                    *AlarmList = hQueueUnackedActive;
                    break;
            }
            // Initialise the buffer to the first record
            return FindNextAlarm(Type, AlarmList, null);
        }

        /// <summary>
        /// AlarmList is both input and output. Pass null as pCurrent to get the head of the current
        /// queue, or a previous result to get its successor through the instance's first int. When
        /// a queue runs out, AlarmList moves on through GetNextAlarmList and the head of the new
        /// queue is taken, since pCurrent is then null. Null is returned once the chain reaches -1.
        /// </summary>
        internal static unsafe HARDALMRUNTIME* FindNextAlarm(short Type, short* AlarmList, HARDALMRUNTIME* pCurrent)
        {
            while (*AlarmList != -1)
            {
                if (pCurrent == null)
                {
                    pCurrent = *AlarmList != (short)-1 ? (HARDALMRUNTIME*)*(int*)((IntPtr)GetQueBase() + *AlarmList * 107) : null;
                }
                else
                {
                    pCurrent = pCurrent != null ? (HARDALMRUNTIME*)*(int*)pCurrent : null;
                }
                if (pCurrent != null)
                {
                    return pCurrent;
                }
                *AlarmList = GetNextAlarmList(*AlarmList, Type);
            }
            return null;
        }

        /// <summary>
        /// Defines the queue order per type, ending in -1. Type 9 walks unacked active, unacked,
        /// acked active, disabled, then acked; type 13 goes from unacked active to acked active;
        /// type 6 stops after unacked; and type 14 goes from unacked to acked. A queue with no rule
        /// for the type ends the walk, so type 8 sees only hQueueDisabled.
        /// </summary>
        internal static short GetNextAlarmList(short AlarmList, short Type)
        {
            if (AlarmList == hQueueUnackedActive)
            {
                return (Type == 13 ? hQueueAckedActive : hQueueUnacked);
            }
            if (AlarmList == hQueueUnacked && Type != 6)
            {
                return (Type == 14 ? hQueueAcked : hQueueAckedActive);
            }
            if (Type == 9)
            {
                if (AlarmList == hQueueAckedActive)
                {
                    return hQueueDisabled;
                }
                if (AlarmList == hQueueDisabled)
                {
                    return hQueueAcked;
                }
            }
            return -1;
        }
        
        // Format a line of a hardware alarm
        internal static unsafe short AlmHardFormat(RecordId* Rid, sbyte* Buffer, uint length, short* hFont)
        {
            // Returns the category's format handle, even an invalid one, when the record resolves
            // to an instance, and -1 otherwise. The buffer receives the formatted line, resource
            // text 995 when the format is invalid, or resource text 997 when the record does not
            // resolve to an instance.
            short hFmt = -1;
            int nTextRsc = -1;

            if (*(short*)Rid == 7)
            {
                HARDINST_TBL* pInstanceItem = (TblGetTable() != null && _hardInstanceRows != null && 0 <= _hHardInstanceTable &&
                    *(ushort*)((IntPtr)Rid + 2) < *(short*)((IntPtr)TblGetTable() + _hHardInstanceTable * 67 + 33) &&
                    *(byte*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9 + 4) != 0)
                    ? (HARDINST_TBL*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9) : null;
                if (pInstanceItem != null && *((byte*)pInstanceItem + 4) == 1)
                {
                    if (*(int*)pInstanceItem != 0)
                    {
                        HARDALMRUNTIME* pInstance = (HARDALMRUNTIME*)*(int*)pInstanceItem;
                        CATEGORY* pCategory = GetCategory(255);

                        // The font is picked from the instance's current state and written only
                        // when an instance is found; other paths leave *hFont unchanged.
                        short state = Marshal.ReadInt16((IntPtr)pInstance, 26);
                        *hFont = AlarmGetDspFont(pCategory, state);

                        hFmt = CategoryGetDspFormat(pCategory);
                        if (FmtValid(hFmt) != 0)
                        {
                            // The record is formatted into hFmt even when there is no buffer to
                            // copy it to.
                            FormatAlarmRecord(hFmt, pInstance);
                            if (Buffer != null && length > 0)
                            {
                                FmtToStr(hFmt, Buffer, length);
                            }
                        }
                        else
                        {
                            nTextRsc = 995;
                        }
                    }
                    else
                    {
                        nTextRsc = 997;
                    }
                }
                else
                {
                    nTextRsc = 997;
                }
            }
            else
            {
                nTextRsc = 997;
            }

            // With a null buffer or zero length, only the format handle and font are returned.
            if (nTextRsc != -1 && (Buffer != null) && (length > 0))
            {
                strcpy_s(Buffer, length, strRscLoad((uint)nTextRsc));
            }

            return (hFmt);
        }

        /// <summary>
        /// Returns the short at offset 4 of the device record, or 0 when hardware alarms are off or
        /// the device does not resolve. The lookup may allocate the device record as a side effect.
        /// </summary>
        internal static unsafe short ErrGetUsrHw(short hDevice, short DeviceType)
        {
            short Usr = 0;

            if (bHardAlarmsEnabled != 0)
            {
                HARDDEVICE* pDevice = GetDeviceAlarmRuntime(hDevice, DeviceType);
                if (pDevice != null)
                {
                    Usr = *(short*)((IntPtr)pDevice + 4);
                }
            }
            return Usr;
        }

        // Get a pointer to a hardware alarm device structure from a device handle.  May need to allocate one.
        internal static unsafe HARDDEVICE* GetDeviceAlarmRuntime(short hDevice, short DeviceType)
        {
            if (hDevice != -1)
            {
                // Get a handle into the device list
                int item;
                // Each device type maps to its own slot in _pHardDevices: type 2 adds 11 to the
                // handle and type 4 adds 16395, so a type 2 device with handle 3 uses slot 14. Any
                // other type uses the handle directly.
                switch (DeviceType)
                {
                    case 2:
                        item = hDevice + 11;
                        break;

                    case 4:
                        item = hDevice + 16395;
                        break;

                    default:
                        item = hDevice;
                        break;
                }
                // Slots outside 0 to _nHardDevices - 1 give null. An empty slot is filled from
                // CreateHardDevice; if that yields 0, the slot stays empty, null is returned and
                // the next call tries again.
                if (item >= 0 && item < _nHardDevices)
                {
                    // Is there anything there ?
                    if (*(int*)((IntPtr)_pHardDevices + item * 4) == 0)
                    {
                        // Nothing in it, go and create something
                        *(int*)((IntPtr)_pHardDevices + item * 4) = (int)CreateHardDevice((short)item);
                    }

                    return (HARDDEVICE*)*(int*)((IntPtr)_pHardDevices + item * 4);
                }
            }
            return null;
        }

        // Common code to assign a hardware alarm to a queue
        internal static unsafe void InsertAlarmIntoQueue(HARDALMRUNTIME* pInstance, short hQueue, short State)
        {
            int list;
            if (pInstance != null)
            {
                // The short at offset 8 is -1 when the instance is in no queue, in which case
                // QueDelete is skipped.
                list = Marshal.ReadInt16((IntPtr)pInstance, 8);
            }
            else
            {
                list = -1;
            }

            // If the device is in a queue, take it out
            if (list != -1)
            {
                QueDelete(pInstance);
            }

            // Insert into correct queue
            if (bAlarmSort != 0)
            {
                // Walks from the head to the first element whose offset-12 time is not later than
                // the instance's in mode 0, or not earlier in any other mode. For example, with
                // keys 900, 700, 500 and a new key 800, the walk stops at 700 in mode 0. That
                // element, or null when the walk runs off the end, is passed to QueInsert as the
                // position.
                HARDALMRUNTIME* pNextAlarm;
                if (hQueue != -1)
                {
                    pNextAlarm = (HARDALMRUNTIME*)*(int*)((IntPtr)GetQueBase() + hQueue * 107);
                }
                else
                {
                    pNextAlarm = null;
                }
                while (pNextAlarm != null)
                {

                    if (nAlarmSortMode == 0)
                    {
                        // Times are compared as unsigned values, so tick counts above int.MaxValue
                        // still compare as larger.
                        if ((uint)*(int*)((IntPtr)pInstance + 12) >= (uint)*(int*)((IntPtr)pNextAlarm + 12))
                        {
                            break;
                        }
                    }
                    else
                    {
                        if ((uint)*(int*)((IntPtr)pInstance + 12) <= (uint)*(int*)((IntPtr)pNextAlarm + 12))
                        {
                            break;
                        }
                    }

                    pNextAlarm = pNextAlarm != null ? (HARDALMRUNTIME*)*(int*)pNextAlarm : null;

                }

                QueInsert(hQueue, pNextAlarm, pInstance);
            }
            else
            {
                // Without sorting, the current head of the queue is passed as the position.
                Q_DATA* pNextAlarm;
                if (hQueue != -1)
                {
                    pNextAlarm = (Q_DATA*)*(int*)((IntPtr)GetQueBase() + hQueue * 107);
                }
                else
                {
                    pNextAlarm = null;
                }
                QueInsert(hQueue, pNextAlarm, pInstance);
            }

            // Update fields
            *(short*)((IntPtr)pInstance + 26) = State;
            *(short*)((IntPtr)pInstance + 24) += 1;
        }

        // Process Rid Messages
        internal static unsafe short AlmHardRidMsg(short nMessage, short nCount, CLID_V* pCLIDs)
        {
            // Returns 274 for an unknown message and 0 otherwise. Message 56 is accepted without
            // action, and nothing runs while AlarmHardDisableFlag is set. The handlers read the
            // CLID_V array as six-byte record ids.
            short ret = 0;

            if (AlarmHardDisableFlag == 0)
            {
                switch (nMessage)
                {
                    case 33:
                        AcknowledgeAlarmRids((short)nCount, (RecordId*)pCLIDs);
                        break;

                    case 34:
                        SilenceAlarmRids((short)nCount, (RecordId*)pCLIDs);
                        break;

                    case 35:
                        UnsilenceAlarmRids((short)nCount, (RecordId*)pCLIDs);
                        break;

                    case 56:
                        break;

                    default:
                        ret = 274;
                        break;
                }
            }

            return ret;
        }

        // Get the number of properties for an alarm class
        internal static int AlmPropGetPropCount()
        {
            return (47);
        }

        // Convert an alarm's used format support to the supports flag
        internal static int AlarmPropTypeToSupport(short nType)
        {
            // Maps each listed type to one bit, from 0 to 1 up to 9 to 128, so type 6 gives 32.
            // Types 5 and 7 and any unlisted type give 0.
            int nSupportFlag = 0;
            switch (nType)
            {
                case 0:
                    nSupportFlag = 1;
                    break;

                case 1:
                    nSupportFlag = 2;
                    break;

                case 2:
                    nSupportFlag = 4;
                    break;

                case 3:
                    nSupportFlag = 8;
                    break;

                case 4:
                    nSupportFlag = 16;
                    break;

                case 6:
                    nSupportFlag = 32;
                    break;

                case 8:
                    nSupportFlag = 64;
                    break;

                case 9:
                    nSupportFlag = 128;
                    break;
            }
            return (nSupportFlag);
        } 

        // Find and return the address of the Category
        internal static unsafe CATEGORY* FindCategory(short hRdb, short category)
        {
            // Scans records 111 bytes apart, starting at the first record of hRdb, for one whose
            // leading short equals category, and returns the first match or null.
            CATEGORY* pCategory = (CATEGORY*)rdbFirstRec(hRdb);
            short numRecs = (short)rdbNoRec(hRdb);
            while (numRecs-- != 0)
            {
                if (*(short*)pCategory == category)
                {
                    return pCategory;
                }
                pCategory = (CATEGORY*)((IntPtr)pCategory + 111);
            }
            return null;
        }

        // Get the font index for a font
        internal static unsafe short GetFontIndex(sbyte* sFont)
        {
            // Both branches return hFont, so the result is exactly UsrFontIndex's value, -1
            // included.
            short hFont = UsrFontIndex(sFont);
            return (hFont == -1) ? hFont : hFont;
        }

        // Get the Cicode context
        internal static CICODE GetCicodeContext()
        {
            return (_cicodeContext);
        }

        // return the max struct size from given array of structures
        internal static unsafe short getMaxStructSize(short* structArr)
        {
            // Reads exactly ten shorts, so structArr must hold at least ten entries. A null array
            // gives 0; otherwise the result is the largest entry, which is negative if all are.
            short structMaxSize = 0;
            if (structArr != null)
            {
                structMaxSize = *(short*)((IntPtr)structArr + 0 * sizeof(short));
                for (short i = 1; i < 10; i++)
                {
                    if (structMaxSize < *(short*)((IntPtr)structArr + i * sizeof(short)))
                    {
                        structMaxSize = *(short*)((IntPtr)structArr + i * sizeof(short));
                    }
                }
            }

            return structMaxSize;
        }

        /// <summary>
        /// Places the low two bits of nType at bits 29 and 30 and zeroes every other bit, so type 2
        /// gives 0x40000000 and type 5 is stored as 1.
        /// </summary>
        internal static unsafe void AlmLocalIDInit(int* nLocalID, ushort nType)
        {
            *nLocalID = (nType & 3) << 29;
        }

        /// <summary>
        /// Reverses AlmLocalIDInit by masking bits 29 and 30 and shifting them down, giving a value
        /// from 0 to 3.
        /// </summary>
        internal static ushort AlmLocalIDGetType(int nId)
        {
            return (ushort)(((nId & 0x60000000) >> 29));
        }

        /// <summary>
        /// Keeps the smallest nonzero priority, with 0 meaning none yet: current 0 and source 3
        /// give 3, current 3 and source 1 give 1, and a source of 0 is ignored.
        /// </summary>
        internal static unsafe void AlarmUpdateHighestPriority(byte* pCurrPriority, byte srcPriority)
        {
            if (0 < srcPriority)
            {
                if (0 == *pCurrPriority || *pCurrPriority > srcPriority)
                {
                    *pCurrPriority = srcPriority;
                }
            }
        }
    }
