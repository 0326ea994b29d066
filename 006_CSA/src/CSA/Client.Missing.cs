// Members of the buffers and of the local tag definition wrapper that the code calls and that
// were not carried over, written from their callers.
using System;

namespace CSA
{
    unsafe partial class AsyncTaskBuffer
    {
        /// <summary>The address of the host's callback for the call (32-bit); 0 for none.</summary>
        public uint fnCallBack;
    }

    unsafe partial class SubsEventBuffer
    {
        /// <summary>The address of the host's callback for the event (32-bit); 0 for none.</summary>
        public uint fnCallBack;
    }

    public partial class LocalTagDefinitionWrapper
    {
        /// <summary>
        /// Copies the current record of the local variables table into the caller's definition,
        /// which has the record's layout (RecordSize bytes).
        /// </summary>
        private unsafe void BuildRecordData(LocalTagDefinition* tagDefinition)
        {
            int size = _localVarsRDB.RecordSize;
            Buffer.MemoryCopy(_localVarsRDB.Record, tagDefinition, size, size);
        }
    }
}
