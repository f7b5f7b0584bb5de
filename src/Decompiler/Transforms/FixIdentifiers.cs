using System.Text.RegularExpressions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Compiler-generated names such as "&lt;&gt;c__DisplayClass1" or "&lt;x&gt;k__BackingField",
	/// and names with backticks, are not ActionScript identifiers. Every identifier of the tree
	/// (declarations and uses alike, package names apart) gets each character that
	/// ActionScript does not allow replaced by "_", as ActionScriptIdentifiers does for class names,
	/// so a declaration, its uses and the class index keep matching.
	/// </summary>
	public class FixIdentifiers : DepthFirstAstTransform
	{
		public override object VisitIdentifier(Identifier identifier, object data)
		{
			if (!(identifier.Parent is NamespaceDeclaration))
				identifier.Name = ValidIdentifierFor(identifier.Name);
			return null;
		}

		private static string ValidIdentifierFor(string name)
		{
			return Regex.Replace(name, @"[^\w$]", "_");
		}
	}
}
