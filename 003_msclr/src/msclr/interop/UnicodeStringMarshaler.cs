/*
 * Copies a .NET string into an HGlobal UTF-16 buffer, writes that buffer's address into the
 * caller's char* slot, and frees the buffer on disposal. The pointer handed out stays valid only
 * until Dispose.
 */
namespace msclr.interop
{

	internal class UnicodeStringMarshaler : context_node_base, global::System.IDisposable
	{
		private  global::System.IntPtr _ip;

		public unsafe UnicodeStringMarshaler(char** _to_object, global::System.String _from_object)
		{
			global::System.IntPtr unmanagedString = global::System.Runtime.InteropServices.Marshal.StringToHGlobalUni(_from_object);
			_ip = unmanagedString;
			*_to_object = (char*)_ip.ToPointer();
		}
		private void ReleaseManaged()
		{
			FreeNative();
		}
		private void FreeNative()
		{
			// StringToHGlobalUni returns IntPtr.Zero for a null string, so in that case nothing is
			// freed.
			if (_ip != global::System.IntPtr.Zero)
			{
				global::System.Runtime.InteropServices.Marshal.FreeHGlobal(_ip);
			}
		}
		[global::System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		{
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
