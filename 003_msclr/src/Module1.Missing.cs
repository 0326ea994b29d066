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
}

/// <summary>The cluster services the code asks the native cluster layer about (numbering is the native half's, not known here).</summary>
internal enum ClusterServiceType
{
    Alarm,
    Request,
    CLUSTER_BLACK,
}

/// <summary>
/// The kinds of alarm record that ALMRUNTIME.wType tells apart. Log is 7: the raw readers treat
/// wType 7 as the record without an event, as the named readers treat Log. The other values are
/// the native half's and not known here.
/// </summary>
internal enum AlarmType : ushort
{
    AlarmPri,
    AlarmPid,
    Trend,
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
