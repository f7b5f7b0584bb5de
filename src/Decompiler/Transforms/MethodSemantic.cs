/*
 * Two shared marker instances, attached as annotations (e.g. Getter on the generated "$Type"
 * method) and told apart by reference only.
 */
namespace cil2as.Decompiler.Transforms
{
	class MethodSemantic
	{
		public static MethodSemantic Setter = new MethodSemantic();
		public static MethodSemantic Getter = new MethodSemantic();
	}
}
