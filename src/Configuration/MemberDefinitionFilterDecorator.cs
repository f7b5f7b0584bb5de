/*
 * Base for a filter that wraps another: unless a subclass overrides Filter, each member gets the
 * wrapped filter's result unchanged.
 */
using Mono.Cecil;

namespace cil2as.Configuration
{
	public abstract class MemberDefinitionFilterDecorator : IMemberDefinitionFilter
	{
		private readonly IMemberDefinitionFilter _delegate;

		protected MemberDefinitionFilterDecorator(IMemberDefinitionFilter @delegate)
		{
			_delegate = @delegate;
		}

		public virtual FilteringResult Filter(IMemberDefinition member)
		{
			return _delegate.Filter(member);
		}
	}
}
