using System;
using cil2as.Configuration;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler
{
	public class EcmaScriptAstBuilder
	{
		public SyntaxTree AstFor(TypeDefinition type)
		{
			throw new NotImplementedException();
		}
	}
}
