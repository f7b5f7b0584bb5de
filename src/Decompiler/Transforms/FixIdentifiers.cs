using System.Linq;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Compiler-generated names such as "&lt;&gt;c__DisplayClass1" or "&lt;x&gt;k__BackingField",
	/// and names with backticks, are not ActionScript identifiers. Every identifier of the tree
	/// (declarations and uses alike, package names and imports apart) gets each character that
	/// ActionScript does not allow replaced by "$", so a declaration and its uses keep matching.
	/// </summary>
	public class FixIdentifiers : DepthFirstAstTransform
	{
		public override object VisitIdentifier(Identifier identifier, object data)
		{
			if (!(identifier.Parent is NamespaceDeclaration) && !(identifier.Parent is UsingDeclaration))
				identifier.Name = ValidIdentifierFor(identifier.Name);
			return null;
		}

		public static string ValidIdentifierFor(string name)
		{
			return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '$' ? c : '$').ToArray());
		}

		public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			return null;
		}
	}
}
