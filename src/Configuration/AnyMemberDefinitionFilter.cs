using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class AnyMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new AnyMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Accepted;
		}
	}
}
