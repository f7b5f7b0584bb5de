using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Services
{
	public class PrimitiveTypeBuilder
	{
		public AstType Int() { throw new NotImplementedException(); }
		public AstType String() { throw new NotImplementedException(); }
		public AstType Void() { throw new NotImplementedException(); }
		public AstType Single() { throw new NotImplementedException(); }
	}
}
