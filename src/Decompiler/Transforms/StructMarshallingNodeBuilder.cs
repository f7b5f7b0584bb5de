using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class StructMarshallingNodeBuilder
	{
		public static Expression SizeOf(TypeReference type) { throw new NotImplementedException(); }
		public static Expression SizeOf(AstType type) { throw new NotImplementedException(); }
	}
}
