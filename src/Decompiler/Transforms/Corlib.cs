using System;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class Corlib
	{
		public static bool IsSystemObject(TypeReference type) { throw new NotImplementedException(); }
		public static bool IsSystemArray(TypeReference type) { throw new NotImplementedException(); }
		public static bool IsSystemMath(TypeReference type) { throw new NotImplementedException(); }
		public static bool IsSystemType(TypeReference type) { throw new NotImplementedException(); }
	}
}
