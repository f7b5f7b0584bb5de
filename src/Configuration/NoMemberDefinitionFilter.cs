using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class NoMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new NoMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			throw new NotImplementedException();
		}
	}
}
