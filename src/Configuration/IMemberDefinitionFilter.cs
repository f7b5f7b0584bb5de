/*
 * Decides for one Cecil member whether it is accepted or refused.
 */
using Mono.Cecil;

namespace cil2as.Configuration
{
	public interface IMemberDefinitionFilter
	{
		FilteringResult Filter(IMemberDefinition member);
	}
}
