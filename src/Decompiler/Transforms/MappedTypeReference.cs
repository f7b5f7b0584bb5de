/*
 * A TypeReference carrying a new namespace and name while keeping the original's module, scope and
 * value-type flag. Resolving it still yields the original type's definition.
 */
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public class MappedTypeReference : TypeReference
	{
		private readonly TypeReference _originalType;

		public MappedTypeReference(string @namespace, string name, TypeReference originalType) : 
			base(@namespace,
			     name, 
			     originalType.Module, 
			     originalType.Scope, 
			     originalType.IsValueType)
		{
			_originalType = originalType;
		}

		/// <summary>
		/// Resolution goes through the original reference, because the mapped name need not exist
		/// in any module.
		/// </summary>
		public override TypeDefinition Resolve()
		{
			return _originalType.Resolve();
		}
	}
}
