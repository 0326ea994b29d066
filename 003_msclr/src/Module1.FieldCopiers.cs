/*
 * Turns single alarm fields into text and writes them into a native sbyte buffer that the caller
 * supplies, sized by a width argument. Some copiers read a raw ALMRUNTIME record through a pointer
 * and, depending on wType, treat its pObj as an _EVENT or as a per-type analog record. The others
 * read a managed AlarmData object and send string fields through dly with a locale id. Each time
 * field uses one of two formatters, and a zero time is replaced by a fixed fallback string (bta
 * for raw records, bsv for AlarmData). The row-level entry points take the current row of a view
 * from LegacyAdaptor.Instance, along with the user locale, and pass it to the whole-record
 * formatter dhp or to AlarmDataFmtGetField.
 */
using Torleren.Platform.Logging;
using JaldeMex.Alarm.Client.Adaptor;
using Torleren.PelnoVik.Kernel;

    internal partial class Module1
    {
        /// <summary>
        /// Format selector for UsrTimeToStr, used only by the "Short" time copiers. The longer time
        /// copiers pass sSQLTimeFmt to UsrTimeToFmtStr instead.
        /// </summary>
        private const int SqlTimeFormat = 9;

        /// <summary>
        /// Bit in ALMRUNTIME.shDigAlarmFlags that CopyRuntimeTypeNum tests. When this bit is set,
        /// the reported type number becomes 5 whatever wType holds.
        /// </summary>
        private const int GroupDigitalAlarmFlag = 0x2000;

        /// <summary>
        /// Copies the localised operator message of a raw alarm record. It returns width when a
        /// message was copied and 0 when there was none. The return value is not the actual length
        /// of the copied text.
        /// </summary>
        internal static unsafe short CopyLocalText(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            // Terminates the buffer first, so the caller finds an empty string whenever the method
            // returns 0 without copying anything.
            pDst[0] = (sbyte)'\0';

            // For Log alarms pObj is not read as an _EVENT. The pointer is set to null, so the
            // check below skips the copy and the method returns 0.
            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log)
                                         ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));
            // A zero hOperMsg means there is no message. A nonzero handle is resolved to text by
            // LangDBLocalText and then copied, bounded by width.
            if ((pEvent != null) && (pEvent->hOperMsg != 0))
            {
                StrLengthCopy(pDst, (sbyte*)LangDBLocalText((sbyte*)pEvent->hOperMsg), width);
                return (width);
            }

            return (0);
        }

        /// <summary>
        /// Passes the Comment string through dly, which bounds it by width and applies the locale
        /// id. The result is whatever dly returns. data is dereferenced without a check, so callers
        /// must pass a non-null AlarmData.
        /// </summary>
        internal static unsafe short CopyComment(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Comment, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        /// <summary>
        /// Same pattern as CopyComment, but for the AlmComment field.
        /// </summary>
        internal static unsafe short CopyAlmComment(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.AlmComment, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal static unsafe short CopyLogState(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short ret;
            // This is the only string copier that checks for a null data or a null LogState. In
            // that case it returns 0 and leaves the buffer untouched rather than terminating it.
            if (data != null && data.LogState != null)
            {
                ret = dly(data.LogState, (sbyte*)bufferPtr, width, localeId);
            }
            else
            {
                ret = (0);
            }

            return ret;
        }

        /// <summary>
        /// The user name, description and location copiers all follow the same dly pass-through,
        /// each reading its own s-prefixed field.
        /// </summary>
        internal static unsafe short CopyUserName(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.sUserName, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal static unsafe short CopyUserDescription(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.sUserDesc, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal static unsafe short CopyUserLocation(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.sUserLocation, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        /// <summary>
        /// Formats the active time of a raw record with sSQLTimeFmt. When iActiveTime is 0, it
        /// copies the fallback bta instead. It always returns width, whatever length was actually
        /// copied. No terminator is written first because StrLengthCopy runs on both branches.
        /// </summary>
        internal static unsafe short CopyRuntimeTime(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = ((alarm->iActiveTime) != 0
                             ? UsrTimeToFmtStr(alarm->iActiveTime, sSQLTimeFmt)
                             : bta);

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// Only a strictly positive Time is formatted. Zero or a negative value both fall back to
        /// bsv. Time is cast to int because UsrTimeToFmtStr takes an int.
        /// </summary>
        internal static unsafe short CopyTime(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = (data.Time > 0
                         ? UsrTimeToFmtStr((int)data.Time, sSQLTimeFmt)
                         : bsv);

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// Reads dwOnTime from the _EVENT behind pObj. Log alarms and a zero on-time both produce
        /// bta. The result is always width.
        /// </summary>
        internal static unsafe short CopyEventStartTime(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log)
                             ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));

            sbyte* pDst = (sbyte*)bufferPtr;

            // This uses a "> 0" test, while CopyEventEndTime uses "!= 0" for dwOffTime. A
            // maintainer changing either test should keep this difference in mind.
            sbyte* pTime = ((pEvent != null && (pEvent->dwOnTime) > 0)
                            ? UsrTimeToFmtStr(pEvent->dwOnTime, sSQLTimeFmt)
                            : bta);

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// Same as CopyTime, applied to ActiveTime. A positive value is formatted with sSQLTimeFmt;
        /// otherwise bsv is copied. The buffer is terminated before the copy.
        /// </summary>
        internal static unsafe short CopyActiveTime(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            sbyte* pDst = (sbyte*)bufferPtr;
            pDst[0] = (sbyte)'\0';

            sbyte* pTime = ((data.ActiveTime) > 0
                            ? UsrTimeToFmtStr((int)data.ActiveTime, sSQLTimeFmt)
                            : bsv);
            sbyte* stepTime = pTime;

            StrLengthCopy(pDst, stepTime, width);
            return (width);
        }

        /// <summary>
        /// Formats the event's off time. A null event (Log alarm) or an off time of 0 yields bta,
        /// and the return is always width.
        /// </summary>
        internal static unsafe short CopyEventEndTime(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log) ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));

            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = ((pEvent != null && pEvent->dwOffTime != 0)
                            ? UsrTimeToFmtStr(pEvent->dwOffTime, sSQLTimeFmt)
                            : bta);

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// OffTime version of CopyActiveTime. The value must be greater than 0 to be formatted;
        /// otherwise bsv is written.
        /// </summary>
        internal static unsafe short CopyOffTime(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            sbyte* pDst = (sbyte*)bufferPtr;
            pDst[0] = (sbyte)'\0';

            sbyte* pTime = ((data.OffTime) > 0
                        ? UsrTimeToFmtStr((int)data.OffTime, sSQLTimeFmt)
                        : bsv);
            sbyte* stepTime = pTime;

            StrLengthCopy(pDst, stepTime, width);
            return (width);
        }

        /// <summary>
        /// Only Log alarms carry this text: the inline n24ShelvingText array is copied from the
        /// record itself. For any other type the buffer stays an empty string, but width is still
        /// returned.
        /// </summary>
        internal static unsafe short CopyRuntimeName(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            pDst[0] = (sbyte)'\0';

            if (alarm->wType == (ushort)AlarmType.Log)
            {
                StrLengthCopy(pDst, &alarm->n24ShelvingText[0], width);
            }

            return (width);
        }

        /// <summary>
        /// Same shape as CopyRuntimeName, but it copies the inline nTemporaryText array of Log
        /// alarms. Other types leave an empty string and return width.
        /// </summary>
        internal static unsafe short CopyRuntimeDescription(void* pAlarmPtr, void* sBufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)sBufferPtr;
            pDst[0] = (sbyte)'\0';

            if (alarm->wType == (ushort)AlarmType.Log)
            {
                StrLengthCopy(pDst, &alarm->nTemporaryText[0], width);
            }

            return (width);
        }

        /// <summary>
        /// Resolves the event's dwMetaHandle through LangDBNativeText. It returns width when a
        /// handle exists, and 0 (with an empty buffer) for Log alarms or a zero handle.
        /// </summary>
        internal static unsafe short CopyNativeText(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            pDst[0] = (sbyte)'\0';

            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log) ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));

            if (pEvent != null && pEvent->dwMetaHandle != 0)
            {
                StrLengthCopy(pDst, (sbyte*)LangDBNativeText((sbyte*)pEvent->dwMetaHandle), width);
                return (width);
            }

            return (0);
        }

        /// <summary>
        /// Short form of CopyRuntimeTime. It calls UsrTimeToStr with SqlTimeFormat in place of
        /// UsrTimeToFmtStr with sSQLTimeFmt. The zero case still falls back to bta.
        /// </summary>
        internal static unsafe short CopyRuntimeTimeShort(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = ((alarm->iActiveTime) != 0)
                         ? UsrTimeToStr(alarm->iActiveTime, SqlTimeFormat)
                         : bta;

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// Short form of CopyTime for AlarmData. A non-positive Time yields bsv. The buffer is not
        /// pre-terminated because StrLengthCopy always runs.
        /// </summary>
        internal static unsafe short CopyTimeShort(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = (data.Time > 0)
                         ? UsrTimeToStr((int)data.Time, SqlTimeFormat)
                         : bsv;
            sbyte* pTimeStep = pTime;

            StrLengthCopy(pDst, pTimeStep, width);
            return (width);
        }

        /// <summary>
        /// Same as CopyTimeShort, but reads RecTime.
        /// </summary>
        internal static unsafe short CopyRecTimeShort(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = (data.RecTime > 0)
                        ? UsrTimeToStr((int)data.RecTime, SqlTimeFormat)
                        : bsv;
            sbyte* pTimeStep = pTime;

            StrLengthCopy(pDst, pTimeStep, width);
            return (width);
        }

        /// <summary>
        /// Short form of CopyEventStartTime. Log alarms or a non-positive dwOnTime give bta.
        /// </summary>
        internal static unsafe short CopyEventStartTimeShort(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log)
                             ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));

            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = (pEvent != null && pEvent->dwOnTime > 0)
                         ? UsrTimeToStr(pEvent->dwOnTime, SqlTimeFormat)
                         : bta;

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// Short form of the event end time. Unlike CopyEventEndTime, this one tests dwOffTime with
        /// "&gt; 0".
        /// </summary>
        internal static unsafe short CopyEventEndTimeShort(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log)
                             ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));

            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = (pEvent != null && pEvent->dwOffTime > 0)
                         ? UsrTimeToStr(pEvent->dwOffTime, SqlTimeFormat)
                         : bta;

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// Formats the event's dwRetTime, the third time stamp of an _EVENT, in the short format.
        /// Log alarms and a non-positive value give bta.
        /// </summary>
        internal static unsafe short CopyEventThirdTimeShort(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            _EVENT* pEvent = ((alarm->wType == (ushort)AlarmType.Log) ? (_EVENT*)0 : (_EVENT*)(alarm->pObj));

            sbyte* pDst = (sbyte*)bufferPtr;

            sbyte* pTime = (pEvent != null && pEvent->dwRetTime > 0)
                         ? UsrTimeToStr(pEvent->dwRetTime, SqlTimeFormat)
                         : bta;

            StrLengthCopy(pDst, pTime, width);
            return (width);
        }

        /// <summary>
        /// A null data returns 0 and leaves the buffer untouched. Otherwise the result is whatever
        /// FmtUShortToStr returns for Priority.
        /// </summary>
        internal static unsafe short CopyPriority(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = (data != null) ? FmtUShortToStr(data.Priority, (sbyte*)bufferPtr, width) : (short)0;
            return ret;
        }

        /// <summary>
        /// Formats a whole raw alarm record by passing it with the fixed symbol handle bss to
        /// FmtSymToFmt, under format handle hFmt.
        /// </summary>
        internal static unsafe short FormatAlarmRecord(short hFmt, void* pRec)
        {
            return FmtSymToFmt(hFmt, bss, pRec);
        }

        /// <summary>
        /// Formats a whole AlarmData object through dhp, using the fixed symbol handle bsr and the
        /// caller's locale id.
        /// </summary>
        internal static short AlarmDataToFmt(short hFmt, AlarmData data, int localeId)
        {
            return dhp(hFmt, bsr, data, localeId);
        }

        /// <summary>
        /// Formats a view's current row by delegating to FormatCurrentRow, with bsr as the symbol
        /// handle.
        /// </summary>
        internal static short AlarmViewToFmt(short hFmt, short viewHandle)
        {
            return FormatCurrentRow(hFmt, bsr, viewHandle);
        }

        /// <summary>
        /// Reads a single named field (sField) from a raw record into pStr, using the raw-record
        /// symbol handle bss.
        /// </summary>
        internal static unsafe short AlmFmtGetField(short hFmt, void* pRec, sbyte* sField, sbyte* pStr)
        {
            return FmtSymGetField(hFmt, bss, pRec, sField, pStr);
        }

        /// <summary>
        /// Reads a single field from the current row of a view. The locale used is the user locale
        /// from the adaptor at call time, not one from the caller. regionalFormat is passed on
        /// unchanged.
        /// </summary>
        internal unsafe static short AlarmViewFmtGetField(short hFmt, short viewHandle, sbyte* sField, sbyte* pStr, byte regionalFormat)
        {
            AlarmData data = null;
            // The row is fetched on every call, so two calls between which the view's current row
            // moves will read different alarms.
            data = LegacyAdaptor.Instance.GetCurrentRow(viewHandle);

            short ret;
            int userLocaleId = LegacyAdaptor.Instance.GetUserLocaleId();

            ret = AlarmDataFmtGetField(hFmt, data, userLocaleId, sField, pStr, regionalFormat);

            return ret;
        }

        /// <summary>
        /// Takes the current row of hView and the user locale from LegacyAdaptor.Instance and
        /// formats the whole row through dhp with the caller's symbol handle hSym.
        /// </summary>
        internal static short FormatCurrentRow(short hFmt, short hSym, short hView)
        {
            AlarmData data = null;
            data = LegacyAdaptor.Instance.GetCurrentRow(hView);

            short ret;
            int userLocaleId = LegacyAdaptor.Instance.GetUserLocaleId();

            ret = dhp(hFmt, hSym, data, userLocaleId);

            return ret;
        }

        /// <summary>
        /// The tag, name, equipment, item, cluster and alarm-type copiers below all bound their
        /// string field through dly with the locale. None of them checks data for null.
        /// </summary>
        internal unsafe static short CopyTag(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Tag, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal unsafe static short CopyTagEx(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.TagEx, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal unsafe static short CopyName(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Name, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        // Synonym of CopyName
        internal unsafe static short CopyDefaultName(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Name, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal unsafe static short CopyEquipment(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Equipment, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal unsafe static short CopyItem(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Item, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal unsafe static short CopyCluster(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Cluster, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        internal unsafe static short CopyAlarmType(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.AlarmType, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        /// <summary>
        /// Formats the type number of a raw record. Example: with flags 0x2001 the 0x2000 bit is
        /// set, so "5" is written. With flags 0x0001 the bit is clear, so wType itself is written.
        /// </summary>
        internal static unsafe short CopyRuntimeTypeNum(void* pAlarmPtr, void* bufferPtr, short width)
        {
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;
            sbyte* pDst = (sbyte*)bufferPtr;

            int type = (((alarm->shDigAlarmFlags) & GroupDigitalAlarmFlag) != 0 ? 5 : alarm->wType);

            var ret = FmtShortToStr((short)type, pDst, width);
            return ret;
        }

        /// <summary>
        /// Casts TypeNum to short before formatting it, and returns whatever FmtShortToStr returns.
        /// data must be non-null.
        /// </summary>
        internal static unsafe short CopyTypeNum(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short retVal;
            sbyte* pDst = (sbyte*)bufferPtr;

            retVal = FmtShortToStr((short)data.TypeNum, pDst, width);
            return (retVal);
        }

        /// <summary>
        /// A null data returns 0 and leaves the buffer untouched. Otherwise Category is formatted
        /// as an unsigned short.
        /// </summary>
        internal static unsafe short CopyCategory(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short retVal;
            if (data != null)
            {
                sbyte* pDst = (sbyte*)bufferPtr;

                retVal = FmtUShortToStr(data.Category, pDst, width);
            }
            else
            {
                retVal = 0;
            }

            return (retVal);
        }

        /// <summary>
        /// Passes Classification through dly like the other string fields.
        /// </summary>
        internal static unsafe short CopyClassification(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            var ret = dly(data.Classification, (sbyte*)bufferPtr, width, localeId);
            return ret;
        }

        /// <summary>
        /// The return value of FmtIntToStr is ignored here. The result is instead the strlen of
        /// what was written, so it equals the actual text length. A null data returns 0 and leaves
        /// the buffer untouched.
        /// </summary>
        internal static unsafe short CopyArea(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short retVal;
            if (data != null)
            {
                sbyte* pDst = (sbyte*)bufferPtr;
                FmtIntToStr(data.Area, pDst, width);
                retVal = (short)strlen(pDst);
            }
            else
            {
                retVal = 0;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats Priv as an unsigned short, and returns 0 for a null data.
        /// </summary>
        internal static unsafe short CopyPrivilege(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short retVal;
            if (data != null)
            {
                sbyte* pDst = (sbyte*)bufferPtr;

                retVal = FmtUShortToStr(data.Priv, pDst, width);
            }
            else
            {
                retVal = 0;
            }

            return (retVal);
        }

        /// <summary>
        /// Only digital and advanced alarms have a delay. Any other type, or a null data, leaves an
        /// empty string and returns 0.
        /// </summary>
        internal static unsafe short CopyDelay(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short retVal;
            AdvancedAlarmData advancedAlarm;
            DigitalAlarmData digitalAlarm = null;
            advancedAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            // DigitalAlarmData is tested first, so an object matching both casts would be handled
            // by the digital branch.
            digitalAlarm = (data as DigitalAlarmData);
            if (digitalAlarm != null)
            {
                retVal = FmtIntToStr(digitalAlarm.Delay, pDst, width);
            }
            else
            {
                advancedAlarm = (data as AdvancedAlarmData);
                if (advancedAlarm != null)
                {
                    retVal = FmtIntToStr(advancedAlarm.Delay, pDst, width);
                }
            }

            return (retVal);
        }

        /// <summary>
        /// Reinterprets pObj according to wType: ANAALMRDB for AlarmPri, ARGANARDB for AlarmPid
        /// (whose values sit in the nested PidRec), and TSANAALMRDB for Trend. It then formats
        /// fHigh with regional format 1. Any other type leaves an empty string and returns 0.
        /// </summary>
        internal static unsafe short CopyHighThreshold(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fHigh, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->PidRec.fHigh, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fHigh, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Managed counterpart of CopyHighThreshold. It formats High only when data is an
        /// AnalogAlarmData and uses the caller's regionalFormat in place of the fixed 1. A null
        /// data or any other type gives an empty string and 0.
        /// </summary>
        internal static unsafe short CopyHigh(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).High;
                retVal = FmtAlarmThresholdToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Same dispatch on wType as CopyHighThreshold, but formats fHighHigh (PidRec.fHighHigh for
        /// PID records).
        /// </summary>
        internal static unsafe short CopyHighHighThreshold(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fHighHigh, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->PidRec.fHighHigh, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fHighHigh, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats HighHigh for analog AlarmData. For anything else it returns 0 with an empty
        /// buffer.
        /// </summary>
        internal static unsafe short CopyHighHigh(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).HighHigh;
                retVal = FmtAlarmThresholdToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Same dispatch on wType as the other threshold copiers, but the field read for every
        /// record type is fVeryHigh (PidRec.fVeryHigh for PID).
        /// </summary>
        internal static unsafe short CopyLowThreshold(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fVeryHigh, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->PidRec.fVeryHigh, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fVeryHigh, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats Low for analog AlarmData with the caller's regional format, and returns 0 with
        /// an empty buffer otherwise.
        /// </summary>
        internal static unsafe short CopyLow(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).Low;
                retVal = FmtAlarmThresholdToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Reads fLow from the per-type record (PidRec.fLow for PID), with regional format 1.
        /// </summary>
        internal static unsafe short CopyLowLowThreshold(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fLow, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->PidRec.fLow, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtAlarmThresholdToStr(pAlarm->fLow, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats LowLow for analog AlarmData. For any other type or a null data it returns 0 with
        /// an empty buffer.
        /// </summary>
        internal static unsafe short CopyLowLow(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).LowLow;
                retVal = FmtAlarmThresholdToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Uses FmtFloatToStr rather than the threshold formatter, reading fDeviation. For PID
        /// records fDeviation is read from the ARGANARDB itself, not from PidRec.
        /// </summary>
        internal static unsafe short CopyRateValue(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fDeviation, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fDeviation, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fDeviation, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats Rate as a plain float with the caller's regional format, only for analog alarms.
        /// </summary>
        internal static unsafe short CopyRate(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).Rate;
                retVal = FmtFloatToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Reads fPriDeadband through FmtFloatToStr. The PID case reads it from PidRec, unlike
        /// CopyRateValue.
        /// </summary>
        internal static unsafe short CopyDeviationValue(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fPriDeadband, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->PidRec.fPriDeadband, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fPriDeadband, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats Deviation for analog AlarmData. For any other type it returns 0 with an empty
        /// buffer.
        /// </summary>
        internal static unsafe short CopyDeviation(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).Deviation;
                retVal = FmtFloatToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Reads fRate from each record type, taken from the ARGANARDB directly in the PID case,
        /// and formats it with regional format 1.
        /// </summary>
        internal static unsafe short CopyDeadbandValue(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fRate, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fRate, pDst, width, 1);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtFloatToStr(pAlarm->fRate, pDst, width, 1);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Formats Deadband for analog AlarmData with the caller's regional format.
        /// </summary>
        internal static unsafe short CopyDeadband(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                float val = ((AnalogAlarmData)analogAlarm).Deadband;
                retVal = FmtFloatToStr(val, pDst, width, regionalFormat);
            }

            return (retVal);
        }

        /// <summary>
        /// Formats shPriority as an integer. It comes from PidRec for PID records and from the
        /// record itself for the other two types. Any other type leaves an empty string and returns
        /// 0.
        /// </summary>
        internal static unsafe short CopyFormatValue(void* pAlarmPtr, void* bufferPtr, short width)
        {
            short retVal;
            ALMRUNTIME* alarm = (ALMRUNTIME*)pAlarmPtr;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            switch (alarm->wType)
            {
                case (ushort)AlarmType.AlarmPri:
                    {
                        ANAALMRDB* pAlarm;
                        pAlarm = (ANAALMRDB*)alarm->pObj;
                        retVal = FmtIntToStr(pAlarm->shPriority, pDst, width);
                    }
                    break;
                case (ushort)AlarmType.AlarmPid:
                    {
                        ARGANARDB* pAlarm;
                        pAlarm = (ARGANARDB*)alarm->pObj;
                        retVal = FmtIntToStr(pAlarm->PidRec.shPriority, pDst, width);
                    }
                    break;
                case (ushort)AlarmType.Trend:
                    {
                        TSANAALMRDB* pAlarm;
                        pAlarm = (TSANAALMRDB*)alarm->pObj;
                        retVal = FmtIntToStr(pAlarm->shPriority, pDst, width);
                    }
                    break;
                default:
                    // retain the value of retVal
                    break;
            }

            return (retVal);
        }

        /// <summary>
        /// Format is a uint and is cast to int before FmtIntToStr. Non-analog or null data gives an
        /// empty string and 0.
        /// </summary>
        internal static unsafe short CopyFormat(AlarmData data, int localeId, void* bufferPtr, short width)
        {
            short retVal;
            AnalogAlarmData analogAlarm = null;

            sbyte* pDst = (sbyte*)bufferPtr;
            retVal = 0;
            pDst[0] = (sbyte)'\0';

            analogAlarm = (data as AnalogAlarmData);
            if (analogAlarm != null)
            {
                uint val = ((AnalogAlarmData)analogAlarm).Format;
                retVal = FmtIntToStr((int)val, pDst, width);
            }

            return (retVal);
        }
    }
