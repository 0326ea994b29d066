/*
 * Base type whose static _Needs_Context flag is true unless a subclass hides it.
 */
namespace msclr.interop
{

	internal class context_node_base
	{
		public  static System.Boolean _Needs_Context = true;

	}
}
