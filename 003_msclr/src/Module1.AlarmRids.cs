/*
 * Applies acknowledge, silence and unsilence requests to hardware alarm instances named by a
 * packed array of record ids. Each method walks Count records of six bytes and keeps only those
 * whose leading short is 7. It resolves the ushort at offset 2 of each kept record to a row of the
 * hard instance table, then follows that row's stored pointer to the runtime instance. The
 * instance is moved to another queue through InsertAlarmIntoQueue, its new state is copied to
 * offset 28, and the change is reported through SetAlarmTransition. AlmHardRidMsg dispatches to
 * these methods.
 */
using System;
using System.Runtime.InteropServices;

    internal partial class Module1
    {
        /// <summary>
        /// Acts only on instances with state bit 256 set and bit 512 clear. Anything else is passed
        /// over silently, including rows not marked 1 and rows with no instance pointer.
        /// </summary>
        internal static unsafe void AcknowledgeAlarmRids(short Count, RecordId* Rid)
        {
            HARDALMRUNTIME* pInstance;
            int now = KerTimeCount();
            while (Count != 0)
            {
                Count--;

                if (*(short*)Rid == 7)
                {
                    // Yields null unless the table exists, the index is below the row count read
                    // from the table header at _hHardInstanceTable * 67 + 33, and the row's byte
                    // at offset 4 is nonzero. Rows are 9 bytes, so index 5 starts at byte 45.
                    HARDINST_TBL* pInstanceItem = (TblGetTable() != null && _hardInstanceRows != null && 0 <= _hHardInstanceTable &&
                        *(ushort*)((IntPtr)Rid + 2) < *(short*)((IntPtr)TblGetTable() + _hHardInstanceTable * 67 + 33) &&
                        *(byte*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9 + 4) != 0)
                        ? (HARDINST_TBL*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9) : null;
                    // Only rows whose marker byte is exactly 1 and whose first int, the stored
                    // instance pointer, is nonzero are processed.
                    if (pInstanceItem != null && *((byte*)pInstanceItem + 4) == 1 && *(int*)pInstanceItem != 0)
                    {
                        pInstance = (HARDALMRUNTIME*)*(int*)pInstanceItem;
                        if ((*(short*)((IntPtr)pInstance + 26) & 256) != 0 && (*(short*)((IntPtr)pInstance + 26) & 512) == 0)
                        {
                            *(int*)((IntPtr)pInstance + 168) = now;
                            // The event time at offset 12 moves to the acknowledge time only under
                            // this flag; SetAlarmTransition applies the same flag for transition
                            // 4.
                            if (bAckUpdatesEventTime != 0)
                            {
                                *(int*)((IntPtr)pInstance + 12) = now;
                            }

                            // Bit 256 is cleared from the new state, and any low six bits still
                            // set pick hQueueAckedActive. For example, state 257 becomes 1 and
                            // goes there, while state 256 becomes 0 and goes to hQueueAcked.
                            if ((*(short*)((IntPtr)pInstance + 26) & 63) != 0)
                            {
                                InsertAlarmIntoQueue(pInstance, hQueueAckedActive, (short)(*(short*)((IntPtr)pInstance + 26) & ~256));
                            }
                            else
                            {
                                InsertAlarmIntoQueue(pInstance, hQueueAcked, (short)(*(short*)((IntPtr)pInstance + 26) & ~256));
                            }

                            *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                            // Runs after offset 26 is copied into offset 28, so both hold the
                            // state InsertAlarmIntoQueue just stored. Transition 4 rewrites offset
                            // 12 only when bAckUpdatesEventTime is nonzero.
                            SetAlarmTransition(pInstance, 4);
                            // Runs the code whose pointer is the int at offset 44 of category 255,
                            // once per acknowledged instance.
                            CodeExecEx((byte*)Marshal.ReadInt32((IntPtr)GetCategory(255), 44), -1);
                        }
                    }
                }

                // Advances by one six-byte record on every pass, including skipped and unresolved
                // ones, so the loop consumes exactly Count records.
                Rid = (RecordId*)((IntPtr)Rid + 3 * 2);
            }
        }

        /// <summary>
        /// Moves each instance with bit 512 clear into hQueueDisabled with that bit added;
        /// instances that already have the bit are left alone.
        /// </summary>
        internal static unsafe void SilenceAlarmRids(short Count, RecordId* Rid)
        {
            HARDALMRUNTIME* pInstance;
            int now = KerTimeCount();

            while (Count != 0)
            {
                Count--;

                if (*(short*)Rid == 7)
                {
                    HARDINST_TBL* pInstanceItem = (TblGetTable() != null && _hardInstanceRows != null && 0 <= _hHardInstanceTable &&
                        *(ushort*)((IntPtr)Rid + 2) < *(short*)((IntPtr)TblGetTable() + _hHardInstanceTable * 67 + 33) &&
                        *(byte*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9 + 4) != 0)
                        ? (HARDINST_TBL*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9) : null;
                    if (pInstanceItem != null && *((byte*)pInstanceItem + 4) == 1 && *(int*)pInstanceItem != 0)
                    {
                        pInstance = (HARDALMRUNTIME*)*(int*)pInstanceItem;

                        if ((*(short*)((IntPtr)pInstance + 26) & 512) == 0)
                        {
                            // Update fields
                            *(int*)((IntPtr)pInstance + 168) = now;
                            *(int*)((IntPtr)pInstance + 12) = now;

                            // Called before InsertAlarmIntoQueue, so the device group output in
                            // SetAlarmTransition sees the instance still in its old queue and
                            // state. Transition 2 has no category enable byte, so the output is
                            // always sent, and offset 12 is stamped again.
                            SetAlarmTransition(pInstance, 2);
                            InsertAlarmIntoQueue(pInstance, hQueueDisabled, (short)(*(short*)((IntPtr)pInstance + 26) | 512));

                            *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                        }
                    }
                }

                Rid = (RecordId*)((IntPtr)Rid + 3 * 2);
            }
        }

        /// <summary>
        /// Reverses SilenceAlarmRids; only instances with bit 512 set are changed.
        /// </summary>
        internal static unsafe void UnsilenceAlarmRids(short Count, RecordId* Rid)
        {
            HARDALMRUNTIME* pInstance;
            short oldAlarmState;
            short newAlarmQueue;
            int now = KerTimeCount();

            while (Count != 0)
            {
                Count--;

                if (*(short*)Rid == 7)
                {
                    HARDINST_TBL* pInstanceItem = (TblGetTable() != null && _hardInstanceRows != null && 0 <= _hHardInstanceTable &&
                        *(ushort*)((IntPtr)Rid + 2) < *(short*)((IntPtr)TblGetTable() + _hHardInstanceTable * 67 + 33) &&
                        *(byte*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9 + 4) != 0)
                        ? (HARDINST_TBL*)((IntPtr)_hardInstanceRows + *(ushort*)((IntPtr)Rid + 2) * 9) : null;
                    if (pInstanceItem != null && *((byte*)pInstanceItem + 4) == 1 && *(int*)pInstanceItem != 0)
                    {
                        pInstance = (HARDALMRUNTIME*)*(int*)pInstanceItem;

                        if ((*(short*)((IntPtr)pInstance + 26) & 512) != 0)
                        {
                            oldAlarmState = *(short*)((IntPtr)pInstance + 26);
                            oldAlarmState &= ~512;

                            // The queue is chosen from the state with bit 512 removed. For
                            // example, state 513 yields 1, so the instance goes to
                            // hQueueUnackedActive with state 257, while state 512 yields 0 and
                            // goes to hQueueUnacked with state 256.
                            if ((oldAlarmState & 63) != 0)
                            {
                                newAlarmQueue = hQueueUnackedActive;
                            }
                            else
                            {
                                newAlarmQueue = hQueueUnacked;
                            }

                            // Update fields
                            *(int*)((IntPtr)pInstance + 168) = now;
                            *(int*)((IntPtr)pInstance + 12) = now;

                            // Transition 3 has no category enable byte in SetAlarmTransition, so
                            // the event is always sent to the device group.
                            SetAlarmTransition(pInstance, 3);

                            InsertAlarmIntoQueue(pInstance, newAlarmQueue, (short)(oldAlarmState | 256));

                            *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                        }
                    }
                }

                Rid = (RecordId*)((IntPtr)Rid + 3 * 2);
            }
        }
    }
