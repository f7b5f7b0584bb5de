using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public static class ArrayCoercionBuilder
	{
		public static Expression CoerceToArrayOf(AstType elementType, Expression array) { throw new NotImplementedException(); }
	}
}
