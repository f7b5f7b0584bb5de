/*
 * Holds one namespace name, set once at construction.
 */
namespace cil2as.Decompiler.Ast
{
	public class Namespace
	{
		public readonly string Name;

		public Namespace(string name)
		{
			Name = name;
		}
	}
}
