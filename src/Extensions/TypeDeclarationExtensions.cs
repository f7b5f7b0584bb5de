/*
 * Shortcuts over an annotated NRefactory type declaration: its Cecil definition, its field
 * declarations, its enclosing namespace and an AstType naming it.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class TypeDeclarationExtensions
    {
        /// <summary>
        /// Null when the declaration has no TypeDefinition annotation.
        /// </summary>
        public static TypeDefinition Definition(this TypeDeclaration node)
        {
            return node.Annotation<TypeDefinition>();
        }

        public static IEnumerable<FieldDeclaration> Fields(this TypeDeclaration node)
        {
            return node.Members.OfType<FieldDeclaration>();
        }

        /// <summary>
        /// Instance fields that are neither const nor readonly, in declaration order.
        /// </summary>
        public static IEnumerable<FieldDeclaration> MutableInstanceFields(this TypeDeclaration node)
        {
            // A field is left out if any of the three flags is set: int x stays, while static int
            // x and readonly int x are dropped.
            return node.Fields().Where(f => (f.Modifiers & (Modifiers.Static | Modifiers.Const | Modifiers.Readonly)) == 0);
        }

        public static bool IsInterface(this TypeDeclaration node)
        {
            return node.ClassType == ClassType.Interface;
        }

        public static NamespaceDeclaration NamespaceDeclaration(this TypeDeclaration node)
        {
            // Ancestors run from the parent outward, so this is the nearest namespace, or null
            // when none encloses the type.
            return node.Ancestors.OfType<NamespaceDeclaration>().FirstOrDefault();
        }

        public static AstType Reference(this TypeDeclaration node)
        {
            // Built from the annotation alone, so a declaration without one passes null to
            // AstTypeFor.
            return ActionScriptAstNodeBuilder.AstTypeFor(node.Definition());
        }
    }
}
