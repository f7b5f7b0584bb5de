using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Provides only the named members (named as in a blacklist file) and the types that declare
	/// them, each still subject to the filter.
	/// </summary>
	public class CherryPickedMemberDefinitionProvider : FilteredDefinitionProvider
	{
		private readonly BlacklistMemberDefinitionFilter _names;

		public CherryPickedMemberDefinitionProvider(IEnumerable<ModuleDefinition> modules, IMemberDefinitionFilter filter, IEnumerable<string> members) : base(filter, modules)
		{
			_names = new BlacklistMemberDefinitionFilter(members);
		}

		protected override FilteringResult Filter(IMemberDefinition member)
		{
			var result = base.Filter(member);
			return !result.HasBeenAccepted || IsPicked(member) ? result : FilteringResult.Refused("it is not a cherry-picked member");
		}

		private bool IsPicked(IMemberDefinition member)
		{
			var type = member as TypeDefinition;
			return _names.Lists(member) || type != null && type.Methods.Concat<IMemberDefinition>(type.Fields).Concat(type.Properties).Concat(type.Events).Concat(type.NestedTypes).Any(IsPicked);
		}
	}
}
