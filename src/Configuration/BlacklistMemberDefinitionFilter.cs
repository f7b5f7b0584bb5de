using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Refuses the listed members and everything declared inside a listed type. The file has one
	/// name per line (blank lines and lines starting with '#' are skipped): a type's full name
	/// (Ns.Outer+Inner or Ns.Outer/Inner), or a method or field as Ns.Type::Name (every overload)
	/// or as its full Cecil name (System.Void Ns.Type::Name(System.Int32)).
	/// </summary>
	public class BlacklistMemberDefinitionFilter : IMemberDefinitionFilter
	{
		private readonly HashSet<string> _names;

		public BlacklistMemberDefinitionFilter(IEnumerable<string> names)
		{
			_names = new HashSet<string>(names.Select(name => name.Trim().Replace('+', '/')));
		}

		public static BlacklistMemberDefinitionFilter FromFile(string path)
		{
			return new BlacklistMemberDefinitionFilter(File.ReadAllLines(path).Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")));
		}

		public FilteringResult Filter(IMemberDefinition member)
		{
			for (var m = member; m != null; m = m.DeclaringType)
				if (Lists(m)) return FilteringResult.Refused(m == member ? "it is blacklisted" : "'{0}' is blacklisted", m);
			return FilteringResult.Accepted;
		}

		/// <summary>
		/// True when one of the names given is the member's own.
		/// </summary>
		public bool Lists(IMemberDefinition member)
		{
			return _names.Contains(member.FullName) || member.DeclaringType != null && _names.Contains(member.DeclaringType.FullName + "::" + member.Name);
		}
	}
}
