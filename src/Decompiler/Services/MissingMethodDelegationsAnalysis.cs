using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	public static class MissingMethodDelegationsAnalysis
	{
		public class DeclarationImplementationPair
		{
			public MethodDefinition Declaration;
			public MethodDefinition Implementation;
		}

		public static IEnumerable<DeclarationImplementationPair> For(TypeDefinition type)
		{
			throw new NotImplementedException();
		}
	}
}
