using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class AutoMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public AutoMemberDefinitionFilter(IMemberDefinitionFilter whitelist, IMemberDefinitionFilter blacklist)
		{
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			throw new NotImplementedException();
		}
	}
}
