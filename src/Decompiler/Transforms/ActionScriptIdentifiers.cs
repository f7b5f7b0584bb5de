using System;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class ActionScriptIdentifiers
	{
		public static string ValidActionScriptClassNameFor(TypeReference type) { throw new NotImplementedException(); }
		public static bool IsBuiltinTypeName(string name) { throw new NotImplementedException(); }
	}
}
