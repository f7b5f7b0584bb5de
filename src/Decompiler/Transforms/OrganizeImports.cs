using System.Linq;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Gives each package "import pkg.Type;" for exactly the types its class
	/// names that live in another package (PackageNameProvider decides packages; the global package
	/// needs no import), sorted, before the class. Types written as ActionScript built-ins
	/// (PrimitiveType after ApplyTypeMappings) and generic parameters need none.
	/// </summary>
	public class OrganizeImports : DepthFirstAstTransform
	{
		private readonly PackageNameProvider _packageNameProvider;

		public OrganizeImports(PackageNameProvider packageNameProvider)
		{
			_packageNameProvider = packageNameProvider;
		}

		public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			var firstMember = namespaceDeclaration.Members.FirstOrDefault();
			if (firstMember == null) return null;

			var imports = namespaceDeclaration.Descendants.OfType<AstType>().
				Where(t => !(t is PrimitiveType)).
				Select(t => t.OptionalTypeReference()).
				Where(t => t != null).
				Select(t => t.GetElementType()).
				Where(t => !(t is GenericParameter)).
				Select(t => new { Package = _packageNameProvider.PackageFor(t), Name = ActionScriptIdentifiers.ValidActionScriptClassNameFor(t) }).
				Where(t => t.Package != "" && t.Package != namespaceDeclaration.Name).
				Select(t => t.Package + "." + t.Name).
				Distinct().
				OrderBy(t => t, System.StringComparer.Ordinal);
			foreach (var import in imports)
				namespaceDeclaration.InsertUsingBefore(firstMember, import);
			return null;
		}
	}
}
