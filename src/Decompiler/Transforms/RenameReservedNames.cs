using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Names that C# allows (some through @) but that are ActionScript keywords, such as `var`,
	/// `function` or `with`, get a `$` in front, which no C# name has: locals, parameters, fields,
	/// methods, and every identifier and member reference, so declarations and uses agree.
	/// </summary>
	public class RenameReservedNames : DepthFirstAstTransform
	{
		static readonly HashSet<string> _keywords = new HashSet<string>
			{
				"as", "break", "case", "catch", "class", "const", "continue", "default", "delete", "do", "else", "extends",
				"false", "finally", "for", "function", "if", "implements", "import", "in", "instanceof", "interface",
				"internal", "is", "native", "new", "null", "package", "private", "protected", "public", "return", "super",
				"switch", "this", "throw", "to", "true", "try", "typeof", "use", "var", "void", "while", "with"
			};

		public override object VisitIdentifier(Identifier identifier, object data)
		{
			if (_keywords.Contains(identifier.Name) && !(identifier.Parent is AstType || identifier.Parent is TypeDeclaration || identifier.Parent is NamespaceDeclaration))
				identifier.Name = "$" + identifier.Name;
			return null;
		}
	}
}
