/*
 * Owns a list of objects to clean up and disposes each IDisposable entry in list order when the
 * context itself is disposed.
 */
namespace msclr.interop
{

	internal class marshal_context : System.IDisposable
	{
		public class CleanupToken
		{
		
		}

		internal readonly System.Collections.Generic.LinkedList<object> _clean_up_list = new System.Collections.Generic.LinkedList<System.Object>();
		
		private void DisposeCleanupList()
		{
			System.IDisposable disposable;
			object obj = null;
			System.Collections.Generic.LinkedList<object>.Enumerator enumerator = _clean_up_list.GetEnumerator();
			while (enumerator.MoveNext())
			{
				obj = enumerator.Current;
				// Entries that are not IDisposable are skipped, and the list is not cleared
				// afterwards.
				disposable = obj as System.IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				DisposeCleanupList();
			}
		}

		public void Dispose()
		{

			Dispose(true);
			System.GC.SuppressFinalize(this);


			
		}
	}
}
