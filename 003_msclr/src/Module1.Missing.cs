// Managed members of Module1 that the decompiled code calls and that were not carried over,
// written from their callers, and the small enumerations those callers name.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using JaldeMex.Alarm.Client.Adaptor;
using JaldeMex.Alarm.Client.Model.Interfaces;

internal unsafe partial class Module1
{
    /// <summary>The text put in a time field whose time is not set: an empty native string.</summary>
    internal static readonly sbyte* EmptyTimeText = AllocateNativeText("");

    /// <summary>The text put in any other field that has no value: an empty native string.</summary>
    internal static readonly sbyte* EmptyFieldText = AllocateNativeText("");

    /// <summary>The module name the view-refresh handler writes to the log (UTF-16, never freed).</summary>
    internal static readonly char* OnAlarmViewRefreshComplete_ModuleName =
        (char*)Marshal.StringToHGlobalUni("OnAlarmViewRefreshComplete");

    /// <summary>"No position" of the narrow and wide native strings (npos).</summary>
    internal static readonly uint NarrowNoPosition = uint.MaxValue;
    internal static readonly uint WideNoPosition = uint.MaxValue;

    private static sbyte* AllocateNativeText(string text)
    {
        byte[] bytes = Encoding.Default.GetBytes(text);
        sbyte* p = (sbyte*)Marshal.AllocHGlobal(bytes.Length + 1);
        Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
        p[bytes.Length] = 0;
        return p;
    }

    /// <summary>
    /// Copies a managed string into the caller's native text buffer in the ANSI code page of
    /// <paramref name="localeId"/> (the system's when the locale is unknown): at most
    /// <paramref name="width"/> bytes, then a terminating zero, as StrLengthCopy does. A null string
    /// gives an empty text. Returns the number of bytes copied.
    /// </summary>
    internal static short FormatManagedString(string text, sbyte* buffer, short width, int localeId)
    {
        if (buffer == null)
            return 0;
        buffer[0] = 0;
        if (string.IsNullOrEmpty(text) || width <= 0)
            return 0;
        byte[] bytes = AnsiEncoding(localeId).GetBytes(text);
        int count = Math.Min(bytes.Length, (int)width);
        Marshal.Copy(bytes, 0, (IntPtr)buffer, count);
        buffer[count] = 0;
        return (short)count;
    }

    /// <summary>The formatters of the summary and SOE fields: the same copy as <see cref="FormatManagedString"/>.</summary>
    internal static short CopyManagedString(string text, sbyte* buffer, short width, int localeId)
    {
        return FormatManagedString(text, buffer, width, localeId);
    }

    /// <summary>The formatters of the tag and name fields: the same copy as <see cref="FormatManagedString"/>.</summary>
    internal static short dly(string text, sbyte* buffer, short width, int localeId)
    {
        return FormatManagedString(text, buffer, width, localeId);
    }

    private static Encoding AnsiEncoding(int localeId)
    {
        try
        {
            if (localeId > 0)
                return Encoding.GetEncoding(new CultureInfo(localeId).TextInfo.ANSICodePage);
        }
        catch (ArgumentException)
        {
        }
        catch (NotSupportedException)
        {
        }
        return Encoding.Default;
    }

    /// <summary>
    /// Starts the adaptor's query of the alarm with record number <paramref name="rec"/> on
    /// <paramref name="sCluster"/> (null or empty: the local cluster); the adaptor fills
    /// <paramref name="vars"/> when the query completes. Returns 0 when the query was started, 274
    /// (alarms not available) when there is no user session or no task.
    /// </summary>
    internal static short AlarmGetTagByRecordNumber(RecVars vars, int rec, sbyte* sCluster)
    {
        string cluster = sCluster == null || *sCluster == 0 ? null : new string(sCluster);
        return LegacyAdaptor.Instance.GetTagByRecordNumber(rec, cluster, vars) ? (short)0 : (short)274;
    }

    /// <summary>The database credential of the user named <paramref name="userName"/>, asked of the local client.</summary>
    internal static IDBCredential cnf(sbyte* userName)
    {
        return cnf(userName, -1);
    }

    /// <summary>
    /// The database credential of the user named <paramref name="userName"/>: the native half's
    /// login hash for that user on transaction <paramref name="hTran"/> (-1: the local client), as a
    /// dynamically hashed credential. Null when there is no user name or the native half reports an
    /// error, which the callers report as 274.
    /// </summary>
    internal static IDBCredential cnf(sbyte* userName, short hTran)
    {
        if (userName == null)
            return null;
        const int size = 256;
        sbyte* hash = stackalloc sbyte[size];
        hash[0] = 0;
        if (GetDBCredential(userName, hTran, hash, size) != 0)
            return null;
        return new DynamicHashedDBCredential(new string(userName), new string(hash), string.Empty, string.Empty);
    }

    /// <summary>A copier of one alarm field from an AlarmData record into a native text buffer.</summary>
    internal delegate short AlarmDataCopier(AlarmData data, int localeId, void* bufferPtr, short width, byte regionalFormat);

    /// <summary>
    /// The symbols of an AlarmData record (bsr): the copier of each format field, by the field names
    /// the adaptor translates. The raw-record symbols (bss) are the native half's; an AlarmData is a
    /// managed object, so its copiers are found here.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<string, AlarmDataCopier> AlarmDataFields =
        new System.Collections.Generic.Dictionary<string, AlarmDataCopier>(StringComparer.OrdinalIgnoreCase)
    {
        ["TAG"] = (d, l, b, w, r) => CopyTag(d, l, b, w), ["TAGEX"] = (d, l, b, w, r) => CopyTagEx(d, l, b, w),
        ["NAME"] = (d, l, b, w, r) => CopyName(d, l, b, w), ["NATIVE_NAME"] = (d, l, b, w, r) => CopyDefaultName(d, l, b, w),
        ["DESC"] = (d, l, b, w, r) => FormatDescription2(d, l, b, w), ["SUMDESC"] = (d, l, b, w, r) => FormatDescription2(d, l, b, w),
        ["NATIVE_DESC"] = (d, l, b, w, r) => FormatDescriptionAlt(d, l, b, w), ["NATIVE_SUMDESC"] = (d, l, b, w, r) => FormatDescriptionAlt(d, l, b, w),
        ["HELP"] = (d, l, b, w, r) => FormatHelpText(d, l, b, w), ["COMMENT"] = (d, l, b, w, r) => CopyComment(d, l, b, w),
        ["ALMCOMMENT"] = (d, l, b, w, r) => CopyAlmComment(d, l, b, w), ["NATIVE_COMMENT"] = (d, l, b, w, r) => FormatNativeComment(d, l, b, w),
        ["LOGSTATE"] = (d, l, b, w, r) => CopyLogState(d, l, b, w), ["USERNAME"] = (d, l, b, w, r) => CopyUserName(d, l, b, w),
        ["USERDESC"] = (d, l, b, w, r) => CopyUserDescription(d, l, b, w), ["USERLOCATION"] = (d, l, b, w, r) => CopyUserLocation(d, l, b, w),
        ["FULLNAME"] = (d, l, b, w, r) => FormatUserFullName(d, l, b, w), ["PRIORITY"] = (d, l, b, w, r) => CopyPriority(d, l, b, w),
        ["EQUIPMENT"] = (d, l, b, w, r) => CopyEquipment(d, l, b, w), ["ITEM"] = (d, l, b, w, r) => CopyItem(d, l, b, w),
        ["CLUSTER"] = (d, l, b, w, r) => CopyCluster(d, l, b, w), ["ALARMTYPE"] = (d, l, b, w, r) => CopyAlarmType(d, l, b, w),
        ["TYPENUM"] = (d, l, b, w, r) => CopyTypeNum(d, l, b, w), ["CATEGORY"] = (d, l, b, w, r) => CopyCategory(d, l, b, w),
        ["CLASSIFICATION"] = (d, l, b, w, r) => CopyClassification(d, l, b, w), ["AREA"] = (d, l, b, w, r) => CopyArea(d, l, b, w),
        ["PRIV"] = (d, l, b, w, r) => CopyPrivilege(d, l, b, w), ["DELAY"] = (d, l, b, w, r) => CopyDelay(d, l, b, w),
        ["FORMAT"] = (d, l, b, w, r) => CopyFormat(d, l, b, w), ["HIGH"] = CopyHigh, ["HIGHHIGH"] = CopyHighHigh,
        ["LOW"] = CopyLow, ["LOWLOW"] = CopyLowLow, ["RATE"] = CopyRate, ["DEVIATION"] = CopyDeviation, ["DEADBAND"] = CopyDeadband,
        ["RECNO"] = (d, l, b, w, r) => FormatRecordId(d, l, b, w), ["PAGING"] = (d, l, b, w, r) => FormatPaging(d, l, b, w),
        ["PAGINGGROUP"] = (d, l, b, w, r) => FormatPagingGroup(d, l, b, w), ["STATE"] = (d, l, b, w, r) => FormatState(d, l, b, w),
        ["SUMSTATE"] = (d, l, b, w, r) => FormatSumState(d, l, b, w), ["QUALITY"] = (d, l, b, w, r) => FormatQuality(d, l, b, w),
        ["ACQERROR"] = (d, l, b, w, r) => FormatAcqError(d, l, b, w), ["ERRDESC"] = (d, l, b, w, r) => FormatAcqError(d, l, b, w),
        ["OLD_DESC"] = (d, l, b, w, r) => FormatOldStateDesc(d, l, b, w), ["GROUP"] = (d, l, b, w, r) => FormatSupressionGroup(d, l, b, w),
        ["LEVEL"] = (d, l, b, w, r) => FormatSupressionLevel(d, l, b, w),
        ["CUSTOM1"] = (d, l, b, w, r) => FormatFirstField(d, l, b, w), ["CUSTOM2"] = (d, l, b, w, r) => FormatSecondField(d, l, b, w),
        ["CUSTOM3"] = (d, l, b, w, r) => FormatThirdField(d, l, b, w), ["CUSTOM4"] = (d, l, b, w, r) => FormatFourthField(d, l, b, w),
        ["CUSTOM5"] = (d, l, b, w, r) => FormatFifthField(d, l, b, w), ["CUSTOM6"] = (d, l, b, w, r) => FormatSixthField(d, l, b, w),
        ["CUSTOM7"] = (d, l, b, w, r) => FormatSeventhField(d, l, b, w), ["CUSTOM8"] = (d, l, b, w, r) => FormatEighthField(d, l, b, w),
        ["TIME"] = (d, l, b, w, r) => CopyTimeShort(d, l, b, w), ["TIMEDATE"] = (d, l, b, w, r) => CopyTime(d, l, b, w),
        ["RECEIPTTIME"] = (d, l, b, w, r) => CopyRecTimeShort(d, l, b, w), ["DELTATIME"] = (d, l, b, w, r) => FormatElapsedTime(d, l, b, w),
        ["ONTIME"] = (d, l, b, w, r) => FormatActiveTimeShort(d, l, b, w), ["ONDATE"] = (d, l, b, w, r) => FormatActiveTime(d, l, b, w),
        ["ONTIMEDATE"] = (d, l, b, w, r) => FormatActiveTimeLong(d, l, b, w), ["OFFTIME"] = (d, l, b, w, r) => FormatOffTimeShort(d, l, b, w),
        ["OFFDATE"] = (d, l, b, w, r) => FormatOffTime(d, l, b, w), ["OFFTIMEDATE"] = (d, l, b, w, r) => FormatOffTimeLong(d, l, b, w),
        ["ACKTIME"] = (d, l, b, w, r) => FormatAckTimeShort(d, l, b, w), ["ACKDATE"] = (d, l, b, w, r) => FormatAckTime(d, l, b, w),
        ["ACKTIMEDATE"] = (d, l, b, w, r) => FormatAckTimeLong(d, l, b, w),
    };

    /// <summary>
    /// Copies the field named <paramref name="sField"/> of <paramref name="data"/> into
    /// <paramref name="pStr"/>, as wide as format <paramref name="hFmt"/> makes that field. The
    /// buffer is left empty when there is no record, the format has no such field or no copier
    /// serves it. Returns the copier's result, 0 otherwise.
    /// </summary>
    internal static short AlarmDataFmtGetField(short hFmt, AlarmData data, int localeId, sbyte* sField, sbyte* pStr, byte regionalFormat)
    {
        AlarmDataCopier copier;
        *pStr = 0;
        short field = FmtFieldHnd(hFmt, sField);
        if (data == null || field < 0 || !AlarmDataFields.TryGetValue(new string(sField), out copier))
            return 0;
        return copier(data, localeId, pStr, FmtFieldWidth(hFmt, field), regionalFormat);
    }

    /// <summary>
    /// Fills every field of format <paramref name="hFmt"/> from <paramref name="data"/>, as
    /// FmtSymToFmt fills them from a raw record through a symbol table; <paramref name="hSym"/> is
    /// bsr, whose symbols are <see cref="AlarmDataFields"/>. The fields are read until the format
    /// names no more. Returns the number of fields filled.
    /// </summary>
    internal static short dhp(short hFmt, short hSym, AlarmData data, int localeId)
    {
        short filled = 0;
        for (short field = 0; FmtFieldName(hFmt, field) != null; field++)
        {
            if (AlarmDataFmtGetField(hFmt, data, localeId, FmtFieldName(hFmt, field), FmtFieldDataHnd(hFmt, field), 0) > 0)
                filled++;
        }
        return filled;
    }

    /// <summary>
    /// Fills the alarm model's configuration from the native cluster layer: every cluster with an
    /// alarm service, active when its alarm client is, with its primary (priority 0) and standby
    /// (priority 1) alarm servers at the connector's default timings; this process's cluster and
    /// the default locale.
    /// </summary>
    internal static void cml(IAlarmModelConfiguration configuration)
    {
        for (short hCluster = ClusterFirst(); hCluster != -1; hCluster = ClusterNext(hCluster))
        {
            if (ClusterHasService(hCluster, ClusterServiceType.Alarm) == 0)
                continue;
            IAlarmClusterConfiguration cluster = configuration.AddCluster(new string(ClusterGetName(hCluster)));
            cluster.IsActive = ClusterClientIsActive(hCluster) != 0;
            for (byte server = 0; server < 2; server++)
            {
                sbyte* name = ClusterGetServerName(hCluster, ClusterServiceType.Alarm, server);
                if (name != null && *name != 0)
                    cluster.AddServer(new string(name), server, 1000, 1000, 5000L, true);
            }
        }
        sbyte* thisCluster = ServiceGetThisServiceCluster();
        configuration.CurrentProcessCluster = thisCluster != null ? new string(thisCluster) : null;
        configuration.DefaultLocaleId = (int)LanguageGetDefaultLocaleID();
    }

    /// <summary>
    /// Writes <paramref name="Value"/> to the threshold tag of the alarm in <paramref name="data"/>
    /// that <paramref name="Type"/> names (for example "Pump1.HIGH"), through the runtime's tag write.
    /// </summary>
    internal static void SetThresholdValue(short Type, sbyte* Value, AlarmData data)
    {
        IntPtr tag = Marshal.StringToHGlobalAnsi(FormatThresholdName(Type, data).ToString());
        try
        {
            UsrTagWrite((sbyte*)tag, Value);
        }
        finally
        {
            Marshal.FreeHGlobal(tag);
        }
    }
}

/// <summary>The cluster services the code asks the native cluster layer about (numbering is the native half's, not known here).</summary>
internal enum ClusterServiceType
{
    Alarm,
    Request,
    CLUSTER_BLACK,
}

/// <summary>
/// The kinds of alarm record that ALMRUNTIME.wType tells apart, by the alarm's class: the
/// threshold copiers read the analog record for AlarmPri (1), the second analog kind's for
/// AlarmPid (4) and the time-stamped analog's for Trend (9). Log is 7: the raw readers treat
/// wType 7 as the record without an event, as the named readers treat Log.
/// </summary>
internal enum AlarmType : ushort
{
    AlarmPri = 1,
    AlarmPid = 4,
    Trend = 9,
    Log = 7,
}

/// <summary>The hardware alarm messages of the user hardware-alarm call.</summary>
internal enum USRHWMSG : short
{
    _UsrHwActive,
    _UsrHwError,
}

/// <summary>The alarm commands AlarmCommandRec carries out on one record.</summary>
internal enum AlarmCommandEnum
{
    ALM_ACK,
    ALM_DISABLE,
    ALM_ENABLE,
}

/// <summary>The focus of the alarm document's maintenance (byte 94 of the control block).</summary>
internal enum ALMDOC_TYPEMAINTFOCUS : byte
{
    ALMDOC_TYPEMAINTFOCUS_GLOBALCONTROL,
}
