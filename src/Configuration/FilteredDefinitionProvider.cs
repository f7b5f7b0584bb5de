using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// Provides the types to convert: each accepted type whose declaring type is not converted
	/// (nested types come out with their owners; a nested type of a refused type can still be
	/// accepted on its own). Compiler-generated types ('&lt;' names) are skipped. Every refusal is
	/// logged once, for types here and for members when a decompiled tree is trimmed.
	/// </summary>
	public class FilteredDefinitionProvider : IMemberDefinitionProvider
	{
		private readonly IMemberDefinitionFilter _filter;
		private readonly IEnumerable<ModuleDefinition> _modules;
		private List<TypeDefinition> _types;

		public FilteredDefinitionProvider(IMemberDefinitionFilter filter, IEnumerable<ModuleDefinition> modules)
		{
			_filter = filter;
			_modules = modules;
		}

		public virtual IEnumerable<TypeDefinition> Types
		{
			get { return _types ?? (_types = _modules.SelectMany(module => AcceptedAmong(module.Types)).ToList()); }
		}

		private IEnumerable<TypeDefinition> AcceptedAmong(IEnumerable<TypeDefinition> types)
		{
			return types.Where(type => !type.Name.StartsWith("<")).SelectMany(type => Accepts(type) ? new[] {type} : AcceptedAmong(type.NestedTypes));
		}

		/// <summary>
		/// Removes from a decompiled tree each member declaration (nested types included) whose
		/// Cecil definition is refused; the root type was accepted already.
		/// </summary>
		public void RemoveRefusedMembersFrom(AstNode tree)
		{
			foreach (var type in tree.Descendants.OfType<TypeDeclaration>().Where(t => !(t.Parent is TypeDeclaration)).ToList()) RemoveRefusedMembersOf(type);
		}

		private void RemoveRefusedMembersOf(TypeDeclaration type)
		{
			foreach (var member in type.Members.ToList())
			{
				var definition = member.Annotation<IMemberDefinition>();
				if (definition != null && !Accepts(definition)) member.Remove();
				else if (member is TypeDeclaration) RemoveRefusedMembersOf((TypeDeclaration) member);
			}
		}

		private bool Accepts(IMemberDefinition member)
		{
			var result = Filter(member);
			if (!result.HasBeenAccepted) Logger.LogIgnoredDefinition(member, result.Reason);
			return result.HasBeenAccepted;
		}

		protected virtual FilteringResult Filter(IMemberDefinition member)
		{
			return _filter.Filter(member);
		}
	}
}
