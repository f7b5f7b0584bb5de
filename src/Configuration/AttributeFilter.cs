using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class AttributeFilter : IMemberDefinitionFilter
	{
		public AttributeFilter(TypeDefinition attributeType)
		{
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			throw new NotImplementedException();
		}
	}
}
