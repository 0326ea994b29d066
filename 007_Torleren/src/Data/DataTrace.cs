/*
 * Builds one log line for a traced call. The constructor turns three native preamble strings and a
 * handle into a prefix. Each Add method appends one field as name=value followed by a comma.
 * FormAndWrite trims the trailing comma, adds ")" and passes the text to Logger.Write under
 * DataManager.LoggingCategory. All state lives in _context, so fields appear in the order the Add
 * calls were made.
 */
using System;
using System.Runtime.InteropServices;
using Torleren.PelnoVik;
using Torleren.Platform.Data;
using Torleren.Platform.Logging;

namespace Data
{
    public unsafe class DataTrace
    {
        private string _context;
        private int _handle;
        
        public DataTrace(int hContext, sbyte* pPreamble0, sbyte* pPreamble1, sbyte* pPreamble2, sbyte* pPost)
        {
            this._handle = hContext;
            // Example: preambles "Read", "::" and "call(" with handle 12 give "Read:: (12) call(".
            object[] args = new object[] { new string(pPreamble0), new string(pPreamble1), this._handle.ToString(), new string(pPreamble2) };
            this._context = string.Format("{0}{1} ({2}) {3}", args);
        }
        
        public string GetContext()
        {
            return this._context;
        }
        
        public void SetContext(string context)
        {
            this._context = context;
        }

        /// <summary>
        /// A null pointer is written as name=NULL, without quotes. Otherwise the native string is
        /// read and wrapped in double quotes, as in mode="fast",.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddString(string name, sbyte* pValue)
        {
            bool added;
            if (pValue == null)
            {
                added = this.AddString(string.Format("{0}=NULL,", name));
            }
            else
            {
                added = this.AddString(string.Format("{0}=\"{1}\",", name, new string(pValue)));
            }
            return added;
        }
        
        /// <summary>
        /// Appends the text exactly as given, with no comma added. A null argument leaves _context
        /// unchanged and returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddString(string context)
        {
            bool added;
            if (context == null)
            {
                added = false;
            }
            else
            {
                this._context = this._context + context;
                added = true;
            }
            return added;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddInt16(string name, short value)
        {
            this._context = this._context + string.Format("{0}={1},", name, value.ToString());
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddInt32(string name, int value)
        {
            this._context = this._context + string.Format("{0}={1},", name, value.ToString());
            return true;
        }
        
        /// <summary>
        /// G15 keeps up to 15 significant digits, so 1.0/3 is written as 0.333333333333333, using
        /// the current culture's number format.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddReal(string name, double value)
        {
            this._context = this._context + string.Format("{0}={1},", name, value.ToString("G15"));
            return true;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddPointer(string name, void* pValue)
        {
            return this.AddInt32(name, (int)pValue);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool FormAndWrite()
        {
            // Remove(index) cuts everything from the last comma to the end, which is only the
            // trailing separator when the last Add call wrote one. For example, "x(a=1,b=2,"
            // becomes "x(a=1,b=2)".
            int index = this._context.LastIndexOf(',');
            if (index >= 0)
            {
                this._context = this._context.Remove(index);
            }
            this._context = this._context + ")";
            Logger.Write(this._context, 0, System.Diagnostics.TraceEventType.Information, DataManager.LoggingCategory);
            return true;
        }
    }
}
