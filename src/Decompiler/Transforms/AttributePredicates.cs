using System;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class AttributePredicates
	{
		public static bool HasNotRenamedAttribute(ICustomAttributeProvider provider) { throw new NotImplementedException(); }
		public static bool IsNotRenamed(MethodDefinition method) { throw new NotImplementedException(); }
	}
}
