using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public static class ByRefMemberReferenceBuilder
	{
		public static Expression Value(Expression byRefHolder) { throw new NotImplementedException(); }
	}
}
