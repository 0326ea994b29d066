/*
 * Holds a native byte pointer, _ptr, and hands it to Module1.FreeBuffer on disposal. Dispose()
 * also suppresses finalization after freeing.
 */
namespace msclr.interop
{
    internal class NativePointerHolder : context_node_base, global::System.IDisposable
    {
        private unsafe sbyte* _ptr;
        private void ReleaseManaged()
        {
            FreeNative();
        }
        private unsafe void FreeNative()
        {
            global::Module1.FreeBuffer(_ptr);
        }
        [global::System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // Both branches reach FreeNative; the managed path only goes through ReleaseManaged
            // first.
            if (disposing)
            {
                ReleaseManaged();
            }
            else
            {
                FreeNative();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
        }
    }

}
