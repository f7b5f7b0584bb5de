using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class FilteredDefinitionProvider : IMemberDefinitionProvider
	{
		public FilteredDefinitionProvider(IMemberDefinitionFilter filter, IEnumerable<ModuleDefinition> modules)
		{
		}

		public virtual IEnumerable<TypeDefinition> Types
		{
			get { throw new NotImplementedException(); }
		}
	}
}
