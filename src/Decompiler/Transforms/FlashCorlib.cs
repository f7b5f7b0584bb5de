using System;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class FlashCorlib
	{
		public static bool IsASOperatorsMethod(MethodReference method) { throw new NotImplementedException(); }
	}
}
