/*
 * Appends "$" and the generic parameter count to a name when the type or method has generic
 * parameters, so "Map" with two parameters becomes "Map$2". Non-generic names are returned
 * unchanged. The overloads differ only in where the base name comes from.
 */
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	static class NameErasure
	{
		public static string ErasedGenericNameFor(IGenericParameterProvider provider, string currentName)
		{
			return provider.HasGenericParameters ? currentName + "$" + provider.GenericParameters.Count : currentName;
		}

		public static string ErasedGenericNameFor(MethodDefinition method)
		{
			return ErasedGenericNameFor(method, method.Name);
		}

		public static string ErasedGenericNameFor(TypeReference type)
		{
			return ErasedGenericNameFor(type, type.SimpleName());
		}
	}
}
