namespace Torleren.PelnoVik.RuntimeConfiguration
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// One table of the runtime database (such as _LOCVAR, the local variables), read a record at a
    /// time through the runtime's database calls: open it, move to the first record and on to the
    /// next, read the current record, close it.
    /// </summary>
    internal unsafe class RuntimeDatabaseWrapper
    {
        /// <summary>The handle of a table that is not open.</summary>
        private const short NotOpen = -1;

        /// <summary>The mode the table is opened in: read (the runtime's default mode, 0).</summary>
        private const short ReadMode = 0;

        private readonly string _tableName;
        private short _handle = NotOpen;
        private int _recordNumber = -1;
        private void* _record;

        public RuntimeDatabaseWrapper(string tableName)
        {
            _tableName = tableName;
        }

        /// <summary>The current record (the first or next one moved to); null before the first.</summary>
        public void* Record
        {
            get { return _record; }
        }

        /// <summary>The size of one record of the table, in bytes; 0 while it is not open.</summary>
        public int RecordSize
        {
            get { return _handle == NotOpen ? 0 : Module1.rdbSizeRecord(_handle); }
        }

        /// <summary>Opens the table; false when the runtime has no such table.</summary>
        public bool Open()
        {
            if (_handle != NotOpen)
                return true;
            IntPtr name = Marshal.StringToHGlobalAnsi(_tableName);
            try
            {
                _handle = Module1.rdbOpen((sbyte*)name, ReadMode);
            }
            finally
            {
                Marshal.FreeHGlobal(name);
            }
            if (_handle < 0)
                _handle = NotOpen;
            return _handle != NotOpen;
        }

        /// <summary>Closes the table; false when it was not open.</summary>
        public bool Close()
        {
            if (_handle == NotOpen)
                return false;
            Module1.rdbClose(_handle);
            _handle = NotOpen;
            _recordNumber = -1;
            _record = null;
            return true;
        }

        /// <summary>Moves to the first record; false when the table is not open or has none.</summary>
        public bool GetFirstRecord()
        {
            _recordNumber = -1;
            _record = null;
            if (_handle == NotOpen || Module1.rdbNoRec(_handle) <= 0)
                return false;
            _record = Module1.rdbFirstRec(_handle);
            if (_record == null)
                return false;
            _recordNumber = 0;
            return true;
        }

        /// <summary>
        /// Moves to the next record and returns its number (the first is 0); -1 after the last
        /// record, or when no first record was moved to.
        /// </summary>
        public int GetNextRecord()
        {
            if (_handle == NotOpen || _recordNumber < 0 || _recordNumber + 1 >= Module1.rdbNoRec(_handle))
                return -1;
            void* record = Module1.rdbNextRec(_handle);
            if (record == null)
                return -1;
            _record = record;
            _recordNumber++;
            return _recordNumber;
        }
    }

    /// <summary>
    /// The scaling of the local variables' values; the conversions that use it are the runtime's.
    /// </summary>
    internal class ScaleWrapper
    {
    }
}
