/*
 * Returns the Cecil MethodDefinition annotated on a method declaration, or null when none was
 * attached.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class MethodDeclarationExtensions
    {
        public static MethodDefinition Definition(this MethodDeclaration node)
        {
            return node.Annotation<MethodDefinition>();
        }
    }
}
