using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public class DefaultValueMethodBuilder
	{
		public DefaultValueMethodBuilder(TypeDeclaration type)
		{
		}

		public void IntroduceDefaultValueMethod() { throw new NotImplementedException(); }

		public static MethodDeclaration DefaultValueMethodFor(TypeDeclaration type, Expression defaultValue) { throw new NotImplementedException(); }
	}
}
