using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class ActionScriptAstNodeBuilder
	{
		public class SyntheticInterface
		{
		}

		public static AstType AstTypeFor(TypeReference type) { throw new NotImplementedException(); }
		public static AstType AstTypeFor(string @namespace, string name, bool isInterface) { throw new NotImplementedException(); }
		public static ThrowStatement ThrowError(Expression message = null) { throw new NotImplementedException(); }
		public static AstType SystemType() { throw new NotImplementedException(); }
		public static AstType SystemEnum() { throw new NotImplementedException(); }
		public static AstType CLIObjectArray() { throw new NotImplementedException(); }
		public static AstType CLIByteArray() { throw new NotImplementedException(); }
		public static AstType CLIArrayFactory() { throw new NotImplementedException(); }
		public static AstType CLIArray() { throw new NotImplementedException(); }
		public static Expression ArrayLiteralWith(IEnumerable<Expression> elements) { throw new NotImplementedException(); }
		public static MethodDeclaration NewPublicMethod(string name, AstType parameterType, string parameterName, BlockStatement body, AstType returnType) { throw new NotImplementedException(); }
	}
}
