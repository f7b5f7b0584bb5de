/*
 * Adds modifier queries and edits, parent and annotation lookups, and a per-node unique name to
 * NRefactory attributed nodes. Each Is... query goes through IsModifierSet, which tests the
 * Modifiers flags, while AddModifier and RemoveModifier change those flags in place on the node.
 * UniqueName stores a UniqueNameGenerator on the node the first time it is called.
 */
using cil2as.Decompiler.Ast;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
    internal static class AttributedNodeExtensions
    {
        public static TypeDeclaration DeclaringType(this AttributedNode node)
        {
            // The as cast yields null when the parent is not a TypeDeclaration, for example for a
            // node that is not directly inside a type.
            return node.Parent as TypeDeclaration;
        }

        public static bool IsOverride(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Override);
        }

        public static void RemoveModifier(this AttributedNode node, Modifiers modifier)
        {
            // Clears only the given flag bits and leaves the other modifiers as they were;
            // removing a modifier that is not set changes nothing.
            node.Modifiers &= ~modifier;
        }

        public static void AddModifier(this AttributedNode node, Modifiers modifier)
        {
            node.Modifiers |= modifier;
        }

        public static bool IsConst(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Const);
        }

        public static bool IsPublic(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Public);
        }

        public static bool IsStatic(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Static);
        }

        public static bool IsSealed(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Sealed);
        }

        public static bool IsExtern(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Extern);
        }

        private static bool IsModifierSet(this AttributedNode node, Modifiers modifier)
        {
            // True only when every bit of the given mask is set, so a combined mask such as Public
            // | Static needs both flags.
            return (node.Modifiers & modifier) == modifier;
        }

        public static bool IsPublicInstanceMember(this AttributedNode field)
        {
            // True for a node with Public set and Static not set.
            return field.IsPublic() && !field.IsStatic();
        }

        public static bool IsAbstract(this AttributedNode node)
        {
            return node.IsModifierSet(Modifiers.Abstract);
        }

        public static Namespace Namespace(this AbstractAnnotatable annotatable)
        {
            // Returns null when no Namespace annotation has been attached.
            return annotatable.Annotation<Namespace>();
        }

        public static string UniqueName(this AttributedNode node)
        {
            var nameGen = node.Annotation<UniqueNameGenerator>();
            // The generator is attached on first use, so every later call on this same node asks
            // the same generator instance.
            if (nameGen == null)
                node.AddAnnotation(nameGen = new UniqueNameGenerator());

            return nameGen.UniqueName();
        }
    }
}
