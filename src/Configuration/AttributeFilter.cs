using System.Linq;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Accepts what carries the marker attribute: a type, method or field marked with it, or one
	/// declared (at any depth) inside a marked type.
	/// </summary>
	public class AttributeFilter : IMemberDefinitionFilter
	{
		private readonly TypeDefinition _attributeType;

		public AttributeFilter(TypeDefinition attributeType)
		{
			_attributeType = attributeType;
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			for (var m = member; m != null; m = m.DeclaringType)
				if (m.CustomAttributes.Any(a => a.AttributeType.FullName == _attributeType.FullName)) return FilteringResult.Accepted;
			return FilteringResult.Refused("it is not marked with {0}", _attributeType.FullName);
		}
	}
}
