using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Recognises corlib types by full name; a null type (unknown) is none of them.
	/// </summary>
	public static class Corlib
	{
		public static bool IsSystemObject(TypeReference type) { return Is(type, "System.Object"); }
		public static bool IsSystemArray(TypeReference type) { return Is(type, "System.Array"); }
		public static bool IsSystemMath(TypeReference type) { return Is(type, "System.Math"); }
		public static bool IsSystemType(TypeReference type) { return Is(type, "System.Type"); }

		static bool Is(TypeReference type, string fullName)
		{
			return type != null && type.FullName == fullName;
		}
	}
}
