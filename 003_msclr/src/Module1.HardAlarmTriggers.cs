/*
 * Raises, refreshes and times out hardware alarm instances, and reports each state change to the
 * alarm category's device group. TriggerHardAlarm resolves a device and error to an instance and
 * re-queues it. ProcessAlarmTimeouts repeats that refresh while state bit 1 is set, or clears the
 * alarm, once an instance has not been refreshed in time. Both go through InsertAlarmIntoQueue,
 * copy the new state to offset 28 and call SetAlarmTransition, and the time at offset 168 records
 * the last refresh the timeout scan compares against. AlmHwHandleForwarded unpacks a parameter
 * block from another process and routes it to ActivateHardAlarm or TriggerHardAlarm.
 */
using System;
using System.Runtime.InteropServices;

    internal partial class Module1
    {
        /// <summary>
        /// Returns 274 only when the device cannot be resolved. Every other path returns 0,
        /// including disabled alarms, hDevice -1, exit in progress, error 0 and an instance that
        /// does not qualify.
        /// </summary>
        internal static unsafe short TriggerHardAlarm(short hDevice, short error, short DeviceType, short hCluster)
        {
            // Keep only the lower twelve bits of the error
            error = (short)(error & 4095);

            if (bHardAlarmsEnabled != 0)
            {
                if (AlarmHardDisableFlag == 0 && hDevice != -1 && SysExiting != 1)
                {
                    // Checked after masking, so an error such as 4096, whose low twelve bits are
                    // all zero, is treated as no error.
                    if (error == 0)
                    {
                        return 0;
                    }


                    HARDDEVICE* pDevice = GetDeviceAlarmRuntime(hDevice, DeviceType);

                    if (pDevice != null)
                    {
                        HARDALMRUNTIME* pInstance = GetAlarmInstance(pDevice, error, hCluster);

                        // Only instances with bit 512 clear and at least one of the low six state
                        // bits set are refreshed; others are left as they are.
                        if (pInstance != null && (*(short*)((IntPtr)pInstance + 26) & 512) == 0 &&
                            (*(short*)((IntPtr)pInstance + 26) & 63) != 0)
                        {
                            // Remember that error is occurring
                            int tick = KerTimeCount();
                            *(int*)((IntPtr)pInstance + 168) = tick;

                            // With bit 256 set, the instance goes back to hQueueUnacked with state
                            // exactly 256; otherwise it goes to hQueueAcked with state 0. The low
                            // six bits are cleared either way.
                            if ((*(short*)((IntPtr)pInstance + 26) & 256) != 0)
                            {
                                if (bAlarmSort == 0)
                                {
                                    // If not sorted, use the last error time
                                    *(int*)((IntPtr)pInstance + 12) = tick;
                                }
                                InsertAlarmIntoQueue(pInstance, hQueueUnacked, 256);
                                *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                                SetAlarmTransition(pInstance, 1);
                            }
                            else
                            {
                                InsertAlarmIntoQueue(pInstance, hQueueAcked, 0);
                                *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                                SetAlarmTransition(pInstance, 1);
                            }

                            // Runs the code whose pointer is the int at offset 28 of category 255
                            // after each refresh.
                            CodeExecEx((byte*)Marshal.ReadInt32((IntPtr)GetCategory(255), 28), -1);
                        }
                    }
                    else
                    {
                        return 274;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Stores the transition at offset 39, stamps offset 12 unless this is transition 4 with
        /// bAckUpdatesEventTime zero, and forwards the instance to the category's device group.
        /// Transitions 0, 1 and 4 are gated by the category bytes at 90, 91 and 92. Any other
        /// transition, such as 2 or 3, keeps ok at 1 and is always sent.
        /// </summary>
        internal static unsafe void SetAlarmTransition(HARDALMRUNTIME* pInstance, short Transition)
        {
            CATEGORY* pCategory = GetCategory(255);
            byte ok = 1;
            *(short*)((IntPtr)pInstance + 39) = Transition;

            if (Transition != 4 || bAckUpdatesEventTime != 0)
            {
                // Store event time in the instance
                *(int*)((IntPtr)pInstance + 12) = KerTimeCount();
            }

            switch (Transition)
            {
                case 0:
                    ok = *(byte*)((IntPtr)pCategory + 90);
                    break;

                case 1:
                    ok = *(byte*)((IntPtr)pCategory + 91);
                    break;

                case 4:
                    ok = *(byte*)((IntPtr)pCategory + 92);
                    break;
            }

            if (ok != 0)
            {
                // Send the event to the category's device group
                AlmDevOutGrp(Marshal.ReadInt16((IntPtr)pCategory, 0), Marshal.ReadInt32((IntPtr)pCategory, 78), pInstance);
            }
        }

        // Process hardware alarm timeouts
        internal static unsafe void ProcessAlarmTimeouts(short hTask) // hTask unused
        {
            HARDALMRUNTIME* pInstance;
            short item;

            int t = KerTimeCount();

            // The row count is read once, before the loop; the per-row lookup below checks it
            // again.
            short numHardAlarms = Marshal.ReadInt16((IntPtr)TblGetTable(), _hHardInstanceTable * 67 + 33);
            for (item = 0; item < numHardAlarms; item++)
            {
                // Only rows whose marker byte is 1 are considered, and the row's first int is the
                // instance pointer.
                if (_hardInstanceRows != null && Marshal.ReadByte((IntPtr)_hardInstanceRows, item * 9 + 4) == 1)
                {
                    HARDINST_TBL* pInstanceItem = (TblGetTable() != null && _hardInstanceRows != null && 0 <= _hHardInstanceTable && 0 <= item &&
                        item < Marshal.ReadInt16((IntPtr)TblGetTable(), _hHardInstanceTable * 67 + 33) &&
                        Marshal.ReadByte((IntPtr)_hardInstanceRows, item * 9 + 4) != 0)
                        ? (HARDINST_TBL*)((IntPtr)_hardInstanceRows + item * 9) : null;
                    if (pInstanceItem != null && *(int*)pInstanceItem != 0)
                    {
                        // An instance last refreshed at 1000 with nHardAlarmTimeout 500 times out
                        // once the tick count passes 1500, for example at 1600. The comparison is
                        // strict, so 1500 itself does not.
                        pInstance = (HARDALMRUNTIME*)*(int*)pInstanceItem;

                        // Check whether the error has not been refreshed within the timeout
                        if ((*(short*)((IntPtr)pInstance + 26) & 512) == 0 &&
                            *(int*)((IntPtr)pInstance + 168) + nHardAlarmTimeout < t)
                        {
                            // With state bit 1 set, the instance is refreshed as in
                            // TriggerHardAlarm and its refresh time reset to now, so it is checked
                            // again only after another full timeout. Otherwise ClearHardAlarm is
                            // called.
                            if ((*(short*)((IntPtr)pInstance + 26) & 1) != 0)
                            {
                                // Update fields
                                *(int*)((IntPtr)pInstance + 168) = t;

                                if ((*(short*)((IntPtr)pInstance + 26) & 256) != 0)
                                {
                                    if (bAlarmSort == 0)
                                    {
                                        // If not sorted, use the last error time
                                        *(int*)((IntPtr)pInstance + 12) = t;
                                    }

                                    InsertAlarmIntoQueue(pInstance, hQueueUnacked, 256);
                                    *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                                    SetAlarmTransition(pInstance, 1);
                                }
                                else
                                {
                                    InsertAlarmIntoQueue(pInstance, hQueueAcked, 0);
                                    *(short*)((IntPtr)pInstance + 28) = *(short*)((IntPtr)pInstance + 26);
                                    SetAlarmTransition(pInstance, 1);
                                }

                                CodeExecEx((byte*)Marshal.ReadInt32((IntPtr)GetCategory(255), 28), -1);
                            }
                            else
                            {
                                ClearHardAlarm(pInstance);
                            }
                        }
                    }
                }
            }

            // Sleeps for 10000 after every pass, so each call blocks the calling task for that
            // long before returning.
            KerSleepEx(10000);
        }

        //Process alarm from other process
        internal static unsafe void AlmHwHandleForwarded(void* pData)
        {
            // Forwarded messages are handled only when IsThisMultiProcessSpawnedInstance returns
            // 0.
            if (IsThisMultiProcessSpawnedInstance() == 0)
            {
                // The parameter block uses the same offsets as MatchHwParams: command at 12,
                // device at 14, error at 16, page text at 18, description at 83, device type at
                // 148 and cluster name at 150.
                UsrHwParams* pParams = (UsrHwParams*)pData;
                short hClust = ClusterFind((sbyte*)((IntPtr)pParams + 150));

                // Any command other than the two below is ignored.
                if (Marshal.ReadInt16((IntPtr)pParams, 12) == (short)USRHWMSG._UsrHwActive)
                {
                    ActivateHardAlarm(Marshal.ReadInt16((IntPtr)pParams, 14),
                        Marshal.ReadInt16((IntPtr)pParams, 16),
                        (sbyte*)((IntPtr)pParams + 18),
                        (sbyte*)((IntPtr)pParams + 83),
                        Marshal.ReadInt16((IntPtr)pParams, 148),
                        -1,
                        hClust
                    );
                }
                else if (Marshal.ReadInt16((IntPtr)pParams, 12) == (short)USRHWMSG._UsrHwError)
                {
                    TriggerHardAlarm(Marshal.ReadInt16((IntPtr)pParams, 14),
                        Marshal.ReadInt16((IntPtr)pParams, 16),
                        Marshal.ReadInt16((IntPtr)pParams, 148),
                        hClust
                    );
                }
            }
        }
    }
