/*
 * Builds a call to SizeOfStrings on the type UnityEngine.Marshalling.Marshaller, passing the given
 * argument expression straight through.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	static class MarshallerMembers
	{
		private static AstType Marshaller()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("UnityEngine.Marshalling", "Marshaller", false);
		}

		public static Expression SizeOfStrings(Expression argument)
		{
			return Marshaller().Invoke("SizeOfStrings", argument);
		}
	}
}
