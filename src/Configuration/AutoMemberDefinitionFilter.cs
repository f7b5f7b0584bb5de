using cil2as.Decompiler.Transforms.Marshalling;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Auto mode: what the whitelist accepts is taken, what the blacklist refuses is left out, and
	/// the rest is taken unless it is an extern method whose call cannot be marshalled.
	/// </summary>
	public class AutoMemberDefinitionFilter : IMemberDefinitionFilter
	{
		private readonly IMemberDefinitionFilter _whitelist;
		private readonly IMemberDefinitionFilter _blacklist;

		public AutoMemberDefinitionFilter(IMemberDefinitionFilter whitelist, IMemberDefinitionFilter blacklist)
		{
			_whitelist = whitelist;
			_blacklist = blacklist;
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			if (_whitelist.Filter(member).HasBeenAccepted) return FilteringResult.Accepted;
			var result = _blacklist.Filter(member);
			var method = member as MethodDefinition;
			return result.HasBeenAccepted && method != null && (method.IsInternalCall || method.IsPInvokeImpl) ? ExternMethodBodyBuilder.Filter(method) : result;
		}
	}
}
