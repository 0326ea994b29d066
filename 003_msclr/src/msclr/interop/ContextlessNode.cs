/*
 * Its own static _Needs_Context, set to false, hides the base class's true flag.
 */
namespace msclr.interop
{

	internal class ContextlessNode : context_node_base
	{
		public  static global::System.Boolean _Needs_Context = false;


	}
}
