using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Refuses everything; in auto mode it stands for a missing whitelist.
	/// </summary>
	public class NoMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new NoMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Refused("no member is accepted");
		}
	}
}
