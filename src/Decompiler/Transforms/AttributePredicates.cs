using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// The NotRenamed attribute (matched by simple name, in any namespace) keeps a member's
	/// original name in the output.
	/// </summary>
	public static class AttributePredicates
	{
		/// <summary>
		/// A null provider (an unresolved member) has no attribute.
		/// </summary>
		public static bool HasNotRenamedAttribute(ICustomAttributeProvider provider)
		{
			return provider != null && provider.HasCustomAttribute(a => a.AttributeType.Name == "NotRenamedAttribute");
		}

		/// <summary>
		/// The method or its declaring type carries the attribute.
		/// </summary>
		public static bool IsNotRenamed(MethodDefinition method)
		{
			return HasNotRenamedAttribute(method) || HasNotRenamedAttribute(method.DeclaringType);
		}
	}
}
