/*
 * IDisposable helper whose only constructor is private, so instances can be created only from
 * inside the class. Dispose() runs Dispose(true) and then suppresses finalization. The flag picks
 * exactly one cleanup method: CleanUp when true, CleanUpUnmanaged when false.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik
{
    public unsafe class PlatformHostManagedHelper : IDisposable
    {
        // Methods
        private PlatformHostManagedHelper()
        {
        }
                
        private void CleanUp()
        {
        }

        private void CleanUpUnmanaged()
        {
        }
        [HandleProcessCorruptedStateExceptions]

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.CleanUp();
            }
            else
            {
                this.CleanUpUnmanaged();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
