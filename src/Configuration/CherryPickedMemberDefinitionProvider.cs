using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class CherryPickedMemberDefinitionProvider : FilteredDefinitionProvider
	{
		public CherryPickedMemberDefinitionProvider(IEnumerable<ModuleDefinition> modules, IMemberDefinitionFilter filter, IEnumerable<string> members) : base(filter, modules)
		{
		}
	}
}
