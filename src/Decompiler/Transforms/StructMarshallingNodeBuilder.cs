using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// The marshalled size of a struct is the SizeOf constant that ImplementSequentialLayoutMarshalling
	/// adds to it (MarshallingMethodBuilder.SizeOf).
	/// </summary>
	public static class StructMarshallingNodeBuilder
	{
		public static Expression SizeOf(TypeReference type)
		{
			return SizeOf(ActionScriptAstNodeBuilder.AstTypeFor(type));
		}

		public static Expression SizeOf(AstType type)
		{
			return type.Clone().Member("SizeOf");
		}
	}
}
