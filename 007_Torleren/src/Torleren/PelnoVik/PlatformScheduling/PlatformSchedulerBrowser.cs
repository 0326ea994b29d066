/*
 * Base browser that steps through a list of IFields, one record per NextRecord call, and holds a
 * native table of NAME_VALUE_PAIR entries. NextRecord reports each step by writing a status short
 * directly into the caller's DATA_BROWSE_SERVER. Dispose(true) passes each non-zero pointer in the
 * table, then the table itself, to Module1.bft.
 */
using System;
using System.Collections.Generic;
using Torleren.Platform.Scheduling.Interfaces;
using System.Runtime.InteropServices;
using Torleren.Platform.PSI;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public unsafe partial class PlatformSchedulerBrowser : IDisposable
    {
        // Methods
        private void FreeAllFields()
        {
            if (this.m_pAllFields != null)
            {
                for (uint i = 0; i < this.m_fieldCount; i += 1)
                {
                    // Entries are 12 bytes apart, and the first two 32-bit ints of each hold
                    // addresses, so entry 2 starts at byte 24. m_fieldCount must not exceed the
                    // number of entries in the table.
                    int* pair = (int*)((byte*)this.m_pAllFields + (int)(i * 12));
                    if (pair[0] != 0)
                    {
                        Module1.bft((void*)pair[0]);
                        pair[0] = 0;
                    }
                    if (pair[1] != 0)
                    {
                        Module1.bft((void*)pair[1]);
                        pair[1] = 0;
                    }
                }
                Module1.bft((void*)this.m_pAllFields);
                this.m_pAllFields = null;
            }
        }

        /// <summary>
        /// Writes straight to byte offset 42 of the caller's structure, so that offset must track
        /// the DATA_BROWSE_SERVER layout.
        /// </summary>
        public virtual unsafe void NextRecord(DATA_BROWSE_SERVER* pOnDataBrowse)
        {
            // Example: with 3 fields and m_listIndex at 0, three calls move the index to 3 and
            // write 0, and the fourth call writes 0x19c. A null list writes 0x19c on the first
            // call.
            if ((this.m_browsableFields == null) || (this.m_listIndex >= this.m_browsableFields.Count))
            {
                *(short*)((byte*)pOnDataBrowse + 42) = 0x19c;
            }
            else
            {
                this.m_listIndex++;
                *(short*)((byte*)pOnDataBrowse + 42) = 0;
            }
        }

        /// <summary>
        /// Returns false for every name unless a derived class overrides it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected virtual unsafe bool IgnoreFilter(sbyte* name)
        {
            return false;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.FreeAllFields();
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Fields
        protected PlatformSchedulerProxy m_scheduler;
        protected ITaskQueue m_taskQueue;
        
        
        protected unsafe NAME_VALUE_PAIR* m_pAllFields;
        protected uint m_fieldCount;
        protected int m_listIndex;
        protected List<IFields> m_browsableFields;
        protected unsafe ReportBrowse* m_browseSession;
        protected unsafe DATA_BROWSE_SERVER* m_pOnDataBrowse;
    }
}
