/*
 * Declares P/Invoke bindings to the native ctapi.dll, plus enums for connection open modes and
 * property data types. Every import sets SetLastError, so after a failed call the caller reads the
 * code with Marshal.GetLastWin32Error; CTAPIErrors.Win32ToCtError then maps it to a CT_ERROR.
 * Strings go to the native side as ANSI (LPStr). Table reads call ctFindFirstEx, then
 * ctGetProperty per field, then ctFindNext to advance, and finally ctFindClose on the table
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JaldeMex.CTAPIWrapper
{
    public class CTAPI
    {
        #region Enums
        /// <summary>
        /// The values are distinct single bits, so modes can be OR-ed together, e.g.
        /// CT_OPEN_RECONNECT | CT_OPEN_READ_ONLY gives 6.
        /// </summary>
        public enum OpenMode : int
        {
            CT_OPEN_CRYPT = 1,       // Passwords are encrypted. Needed if your talking to a V7.3x X
            CT_OPEN_RECONNECT = 2,
            CT_OPEN_READ_ONLY = 4,
            CT_OPEN_BATCH = 8,
            CT_OPEN_WEBCLIENT = 0x40000000,
        }

        /// <summary>
        /// ARRAY, BYREF, VECTOR and RESERVED are single high bits that modify a base type code
        /// rather than standing alone.
        /// </summary>
        public enum DataType : int
        {
            DBTYPE_EMPTY = 0,
            DBTYPE_NULL = 1,
            DBTYPE_I2 = 2,
            DBTYPE_I4 = 3,
            DBTYPE_R4 = 4,
            DBTYPE_R8 = 5,
            DBTYPE_CY = 6,
            DBTYPE_DATE = 7,
            DBTYPE_BSTR = 8,
            DBTYPE_IDISPATCH = 9,
            DBTYPE_ERROR = 10,
            DBTYPE_BOOL = 11,
            DBTYPE_VARIANT = 12,
            DBTYPE_IUNKNOWN = 13,
            DBTYPE_DECIMAL = 14,
            DBTYPE_UI1 = 17,
            DBTYPE_ARRAY = 0x2000,
            DBTYPE_BYREF = 0x4000,
            DBTYPE_I1 = 16,
            DBTYPE_UI2 = 18,
            DBTYPE_UI4 = 19,
            DBTYPE_I8 = 20,
            DBTYPE_UI8 = 21,
            DBTYPE_GUID = 72,
            DBTYPE_VECTOR = 0x1000,
            DBTYPE_RESERVED = 0x8000,
            DBTYPE_BYTES = 128,
            DBTYPE_STR = 129,
            DBTYPE_WSTR = 130,
            DBTYPE_NUMERIC = 131,
            DBTYPE_UDT = 132,
            DBTYPE_DBDATE = 133,
            DBTYPE_DBTIME = 134,
            DBTYPE_DBTIMESTAMP = 135,
        }

        #endregion


        #region CTAPI Functions

        [DllImport("ctapi.dll", EntryPoint = "ctOpenEx", SetLastError = true)]
        public static extern int ctOpenEx([In, MarshalAs(UnmanagedType.LPStr)] string host, [In, MarshalAs(UnmanagedType.LPStr)] string user, [In, MarshalAs(UnmanagedType.LPStr)] string password, OpenMode mode, IntPtr handleCTAPI);

        [DllImport("ctapi.dll", EntryPoint = "ctClientCreate", SetLastError = true)]
        public static extern IntPtr ctClientCreate();

        [DllImport("ctapi.dll", EntryPoint = "ctClientDestroy", SetLastError = true)]
        public static extern int ctClientDestroy(IntPtr handleCTAPI);

        [DllImport("ctapi.dll", EntryPoint = "ctCloseEx", SetLastError = true)]
        public static extern int ctCloseEx(IntPtr hCTAPI, int Destroy);

        /// <summary>
        /// The native call returns uint, and widening to long keeps large values positive:
        /// 0xFFFFFFFF becomes 4294967295, not -1.
        /// </summary>
        public static long ctCicode(IntPtr hCTAPI, string command, int hWin, int nMode, StringBuilder result, int nMaxCount, object o)
        {
            return ctCicodeNative(hCTAPI, command, hWin, nMode, result, nMaxCount, o);
        }

        /// <summary>
        /// AsAny marshals the final argument according to its runtime type.
        /// </summary>
        [DllImport("ctapi.dll", EntryPoint = "ctCicode", SetLastError = true)]
        private static extern uint ctCicodeNative(IntPtr hCTAPI, [In, MarshalAs(UnmanagedType.LPStr)] string command, int hWin, int nMode, [MarshalAs(UnmanagedType.LPStr)] StringBuilder result, int nMaxCount, [In, MarshalAs(UnmanagedType.AsAny)] object o);

        [DllImport("ctapi.dll", EntryPoint = "ctCancelIO", SetLastError = true)]
        public static extern int ctCancelIO(IntPtr hCTAPI, IntPtr pctOverlapped);

        /// <summary>
        /// Returns IntPtr.Zero on failure, which the table task checks. objectHandle receives the
        /// first row's object, which ctGetProperty reads.
        /// </summary>
        [DllImport("ctapi.dll", EntryPoint = "ctFindFirstEx", SetLastError = true)]
        public static extern IntPtr ctFindFirstEx(IntPtr hCTAPI, [In, MarshalAs(UnmanagedType.LPStr)] string TableName, [In, MarshalAs(UnmanagedType.LPStr)] string Filter, [In, MarshalAs(UnmanagedType.LPStr)] string Cluster, ref int objectHandle, int dwFlags);

        /// <summary>
        /// Data needs a capacity of at least bufferLength. The table task treats a nonzero return
        /// as success.
        /// </summary>
        [DllImport("ctapi.dll", EntryPoint = "ctGetProperty", SetLastError = true)]
        public static extern int ctGetProperty(int objectHandle, [In, MarshalAs(UnmanagedType.LPStr)] string PropertyName, StringBuilder Data, int bufferLength, IntPtr resultLength, DataType ReturnDataType);

        /// <summary>
        /// Replaces ObjectHandle with the next row. The table task treats a failure with
        /// CT_ERROR_OBJECT_NOT_FOUND as the end of the table.
        /// </summary>
        [DllImport("ctapi.dll", EntryPoint = "ctFindNext", SetLastError = true)]
        public static extern int ctFindNext(IntPtr tableHandle, ref int ObjectHandle);

        [DllImport("ctapi.dll", EntryPoint = "ctFindClose", SetLastError = true)]
        public static extern int ctFindClose(IntPtr tableHandle);

        #endregion
    }
}
