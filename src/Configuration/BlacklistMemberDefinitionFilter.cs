using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class BlacklistMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static BlacklistMemberDefinitionFilter FromFile(string path)
		{
			throw new NotImplementedException();
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			throw new NotImplementedException();
		}
	}
}
