using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler
{
	public class TypeInference
	{
		public TypeReference TypeOf(Expression expression)
		{
			throw new NotImplementedException();
		}

		public bool IsPrimitiveNumber(AstType type)
		{
			throw new NotImplementedException();
		}
	}
}
