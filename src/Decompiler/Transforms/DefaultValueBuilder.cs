using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class DefaultValueBuilder
	{
		public static Expression DefaultValueFor(TypeReference type) { throw new NotImplementedException(); }
		public static Expression DefaultValueOf(this AstType type) { throw new NotImplementedException(); }
		public static Expression DefaultValueFunctionReferenceFor(AstType type) { throw new NotImplementedException(); }
	}
}
