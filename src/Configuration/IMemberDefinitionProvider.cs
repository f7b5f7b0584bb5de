/*
 * Supplies a sequence of Cecil type definitions to work on.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public interface IMemberDefinitionProvider
	{
		IEnumerable<TypeDefinition> Types { get; }
	}
}
