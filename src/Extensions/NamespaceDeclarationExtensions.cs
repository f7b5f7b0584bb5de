/*
 * Adds a using directive ahead of a given member of a namespace declaration; originalFirstMember
 * must be a child of that namespace to serve as the insertion anchor, and import is wrapped in a
 * SimpleType.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
	internal static class NamespaceDeclarationExtensions
	{
		public static void InsertUsingBefore(this NamespaceDeclaration namespaceDeclaration, AstNode originalFirstMember, string import)
		{
			namespaceDeclaration.InsertChildBefore(originalFirstMember, new UsingDeclaration{ Import = new SimpleType(import) }, NamespaceDeclaration.MemberRole);
		}
	}
}
