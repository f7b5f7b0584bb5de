/*
 * Decorates another member filter so that only types whose full name is on a given list are passed
 * on to it. Methods, fields and other non-type members go straight to the inner filter.
 */
#region

using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

#endregion

namespace cil2as.Configuration
{
    public class WhitelistFilter : MemberDefinitionFilterDecorator
    {
        private readonly string[] _whiteList;

        public WhitelistFilter(IMemberDefinitionFilter @delegate, IEnumerable<string> whiteList) : base(@delegate)
        {
            // Reflection names separate nested types with '+', whereas Cecil full names use '/'.
            // For example, "Ns.Outer+Inner" becomes "Ns.Outer/Inner".
            _whiteList = whiteList.Select(reflectionName => reflectionName.Replace('+', '/')).ToArray();
        }

        public override FilteringResult Filter(IMemberDefinition member)
        {
            var type = member as TypeDefinition;
            // The comparison is exact and case-sensitive against the type's full name.
            if (type != null && !_whiteList.Contains(type.FullName)) return FilteringResult.Refused("it is not in the white list");

            return base.Filter(member);
        }
    }
}
