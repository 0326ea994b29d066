// Managed members of Module1 that the decompiled code calls and that were not carried over,
// written from their callers, and the browse outcomes its error mapping names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Torleren.Platform.Logging;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Transport;

internal unsafe partial class Module1
{
    /// <summary>
    /// Whether an element index fits the value: 0 when it does, and also when there is no value (the
    /// error then is the quality's); 259 (array overrun) when it is below 0 or past the last
    /// element (a single value has only element 0).
    /// </summary>
    internal static short CheckIndex(IPSIValue psiValue, int index)
    {
        if (psiValue == null)
        {
            return 0;
        }
        return (short)((index < 0 || index >= psiValue.ArraySize) ? 259 : 0);
    }

    /// <summary>
    /// Copies the text into the caller's buffer as ANSI (the code page ToManagedString reads back),
    /// cut to nBufSize - 1 bytes and zero terminated. A null buffer or a size below 1 is left alone.
    /// </summary>
    internal static void CopyToBuffer(string text, sbyte* pBuffer, int nBufSize)
    {
        if (pBuffer == null || nBufSize <= 0)
        {
            return;
        }
        byte[] bytes = Encoding.Default.GetBytes(text ?? string.Empty);
        int count = Math.Min(bytes.Length, nBufSize - 1);
        Marshal.Copy(bytes, 0, (IntPtr)pBuffer, count);
        pBuffer[count] = 0;
    }

    /// <summary>
    /// The error a value's quality stands for: 0 for a good or uncertain value (its content can
    /// be used); for a bad one 424 when its tag was not found, 289 when its name is not valid, 276
    /// when it is not authorised, and 256 otherwise.
    /// </summary>
    internal static short ErrorFromQuality(Quality quality)
    {
        if (!quality.IsBad)
        {
            return 0;
        }
        switch (quality.ExtendedSubstatus)
        {
        case QualityExtendedSubstatus.TagNotFound:
            return 424;
        case QualityExtendedSubstatus.TagNameNotValid:
            return 289;
        case QualityExtendedSubstatus.NotAuthorised:
            return 276;
        default:
            return 256;
        }
    }

    /// <summary>
    /// Writes one element of the value as text, in the same order as TagValueGetAsInt: the error
    /// from quality first, then an index error in its place. A usable buffer is emptied first, so it
    /// holds no stale text when there is no value or the index does not fit.
    /// </summary>
    internal static short TagValueGetAsString(TagValue tagValue, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
    {
        short error = 0;
        if (pBuffer != null && nBufSize > 0)
        {
            *pBuffer = 0;
        }
        IPSIValue iPSIValue = Module1.TagValueAsPSIValue(tagValue, &error);
        short num = Module1.CheckIndex(iPSIValue, index);
        if (num != 0)
        {
            return num;
        }
        Module1.PSIValueToBuffer(iPSIValue, index, pBuffer, nBufSize, bRegionalFormat);
        return error;
    }

    /// <summary>
    /// Like ValueGetAsString, and also reports the kind of the value (when pValueType is given),
    /// so the caller knows how to read the text.
    /// </summary>
    internal static short ValueGetAsByteString(CSA.CSATagValueCache* r, int hVal, int index, CSAValueType* pValueType, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
    {
        TagValue value = default(TagValue);
        if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
        {
            Logger.Write("CSATagValueCache::ValueGetAsByteString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
            return 274;
        }
        if (pValueType != null)
        {
            *pValueType = Module1.GetValueType(value);
        }
        return Module1.TagValueGetAsString(value, index, pBuffer, nBufSize, bRegionalFormat);
    }

    /// <summary>
    /// Adds the session to the named cluster for the service. A cluster the instance does not know
    /// (see ClusterAdd) gives 403 (cluster not found).
    /// </summary>
    internal static short ClusterAddSession(CSA.CSAToPSI* r, sbyte* sClusterName, ISession session, ClusterServiceType type)
    {
        string name = Module1.ToManagedString(sClusterName);
        ClusterProxy cluster = null;
        if (name == null || !Module1.ClusterMapRootGet((ClusterMapRoot*)((byte*)r + 56)).TryGetValue(name, out cluster))
        {
            Logger.Write("CSAToPSI::ClusterAddSession() - Cluster not found", 0, TraceEventType.Warning, "CSAToPSI");
            return 403;
        }
        cluster.AddSession(session, type);
        return 0;
    }

    /// <summary>
    /// Counts a remote tag. With mustCount its points are its array size (from the tag's properties;
    /// 1 for a single value or when the client does not know the tag); without, the tag is entered
    /// with no points, so a later counted use raises it to its size (points only grow).
    /// </summary>
    internal static void LicensedTagsAddTag(CSA.LicensedTags* r, RemoteTagProxy tag, [MarshalAs(UnmanagedType.U1)] bool mustCount)
    {
        int points = 0;
        if (mustCount)
        {
            points = 1;
            IDictionary<PropertyId, TagProperty> properties = tag.Properties;
            TagProperty arraySize = null;
            if (properties != null && properties.TryGetValue(PropertyId.ArraySize, out arraySize) && arraySize.Value != null)
            {
                points = Math.Max(1, arraySize.Value.GetAsInt32());
            }
        }
        Module1.LicensedTagsAddPoints(r, tag.TagReference, points);
    }

    /// <summary>
    /// Fills the point with the next tag of the enumeration GetLicensedPoints started: its cluster,
    /// name and points. After the last tag (or with no enumeration) it fills an empty point (no
    /// tag name, no points), which ends the enumeration.
    /// </summary>
    internal static void LicensedTagsNextPoint(CSA.LicensedTags* r, LICENSED_POINT* s)
    {
        IEnumerator<KeyValuePair<TagReference, int>> enumerator = Module1.PointCountEnumeratorRootGet((PointCountEnumeratorRoot*)((byte*)r + 16));
        if (enumerator != null && enumerator.MoveNext())
        {
            KeyValuePair<TagReference, int> point = enumerator.Current;
            Module1.CopyToBuffer(point.Key.ClusterName, s->szCluster, 65);
            Module1.CopyToBuffer(point.Key.TagName, s->szTag, 255);
            s->nPoints = point.Value;
        }
        else
        {
            s->szCluster[0] = 0;
            s->szTag[0] = 0;
            s->nPoints = 0;
        }
    }

    /// <summary>
    /// Counts the points a remote client component has counted for a tag, under the reference
    /// this instance gives the tag (see MakeTagReference), so a tag counted here and there is
    /// counted once, at the larger count. A point with no tag name is ignored.
    /// </summary>
    internal static void AddRemoteClientComponentPoint(CSA.CSAToPSI* r, LICENSED_POINT licPoint)
    {
        if (licPoint.szTag[0] == 0)
        {
            return;
        }
        TagReference tagRef = Module1.MakeTagReference(r, licPoint.szCluster, licPoint.szTag);
        Module1.LicensedTagsAdd(*(CSA.LicensedTags**)((byte*)r + 68), tagRef, licPoint.nPoints);
    }

    /// <summary>
    /// The browse outcome of a platform browse result: a read past the last record is
    /// NoMoreRecords, a bad session or parameter InvalidParameter, a tag database not (yet) open a
    /// BrowseError, a field not asked for or missing an UnsupportedFieldValue.
    /// </summary>
    internal static TagBrowseError TagBrowseErrorOf(Torleren.Platform.PSI.Client.TagBrowseError error)
    {
        switch (error)
        {
        case Torleren.Platform.PSI.Client.TagBrowseError.OK:
            return TagBrowseError.None;
        case Torleren.Platform.PSI.Client.TagBrowseError.PARAMETER:
            return TagBrowseError.InvalidParameter;
        case Torleren.Platform.PSI.Client.TagBrowseError.DATABASE_NOT_OPEN:
            return TagBrowseError.BrowseError;
        case Torleren.Platform.PSI.Client.TagBrowseError.END_OF_DATA:
            return TagBrowseError.NoMoreRecords;
        case Torleren.Platform.PSI.Client.TagBrowseError.FIELD_NOT_AVAILABLE:
            return TagBrowseError.UnsupportedFieldValue;
        default:
            return TagBrowseError.UnexpectedError;
        }
    }
}

/// <summary>
/// The outcomes of a browse operation that TagBrowseErrorToCode gives the host's error codes for.
/// </summary>
internal enum TagBrowseError
{
    None,
    UnexpectedError,
    InvalidSession,
    UnsupportedFieldValue,
    InvalidFieldValue,
    NoMoreRecords,
    BrowseError,
    OperationInProgress,
    UnsupportedOperation,
    InvalidParameter,
    NonExistent,
    InvalidQueryFilter,
    EndOfLine
}
