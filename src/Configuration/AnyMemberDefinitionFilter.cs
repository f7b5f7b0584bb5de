using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Accepts everything; in auto mode it stands for a missing blacklist.
	/// </summary>
	public class AnyMemberDefinitionFilter : IMemberDefinitionFilter
	{
		public static readonly IMemberDefinitionFilter Default = new AnyMemberDefinitionFilter();

		public FilteringResult Filter(IMemberDefinition member)
		{
			return FilteringResult.Accepted;
		}
	}
}
