/*
 * Gives "$0", "$1" and so on in turn; names are unique within one instance only.
 */
namespace cil2as.Decompiler.Ast
{
	public class UniqueNameGenerator
	{
		private int _next;

		public string UniqueName()
		{
			return "$" + _next++;
		}
	}
}
