/*
 * Chainable helpers over NRefactory AST nodes. They detach and clone nodes, attach annotations and
 * return the same node, and find enclosing or descendant nodes of a given type.
 */
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

using Mono.Cecil;

namespace cil2as.Extensions
{
    static class AstNodeExtensions
    {
        public static T Detach<T>(this T node) where T : AstNode
        {
            // Removing the node from its parent lets it be inserted elsewhere, since a node can
            // belong to only one parent.
            node.Remove();
            return node;
        }

        public static IEnumerable<T> DetachAll<T>(this IEnumerable<T> nodes) where T : AstNode
        {
            // Lazy: each node is detached only when the result is enumerated.
            return nodes.Select(e => e.Detach());
        }

        public static void RemoveAll<T>(this AstNodeCollection<T> nodes) where T : AstNode
        {
            foreach (var node in nodes)
            {
                nodes.Remove(node);
            }
        }

        /// <summary>
        /// The old one-argument form of AcceptVisitor, for visitors that take a data argument.
        /// </summary>
        public static S AcceptVisitor<T, S>(this AstNode node, IAstVisitor<T, S> visitor)
        {
            // Passes default(T) as the data argument.
            return node.AcceptVisitor(visitor, default(T));
        }

        public static T WithTypeInformation<T>(this T node, TypeReference inferredType) where T : AstNode
        {
            return node.WithAnnotation(new TypeInformation(inferredType));
        }
        
        public static T WithAnnotation<T>(this T node, object annotation) where T : AbstractAnnotatable
        {
            node.AddAnnotation(annotation);
            return node;
        }

        public static T WithOptionalAnnotation<T>(this T node, object annotation) where T : AbstractAnnotatable
        {
            // A null annotation is skipped, so callers can pass an optional value without checking
            // it first.
            if (annotation != null)
                node.AddAnnotation(annotation);
            return node;
        }

        public static T WithAnnotations<T>(this T node, IAnnotatable annotated) where T : IAnnotatable
        {
            // Copies every annotation of the other node onto this one.
            foreach(var annotation in annotated.Annotations)
            {
                node.AddAnnotation(annotation);
            }
            return node;
        }

        public static IEnumerable<T> CloneAll<T>(this IEnumerable<T> nodes) where T : AstNode
        {
            // Lazy deep clones; the original nodes keep their parents.
            return nodes.Select(e => (T) e.Clone());
        }

        public static MethodDeclaration EnclosingMethod(this AstNode node)
        {
            return node.Enclosing<MethodDeclaration>();
        }

        public static TypeDeclaration EnclosingType(this AstNode node)
        {
            return node.Enclosing<TypeDeclaration>();
        }

        public static T Enclosing<T>(this AstNode node) where T:AstNode
        {
            // First throws InvalidOperationException when no ancestor of that type exists.
            // EnclosingOrDefault returns null instead.
            return node.Ancestors.OfType<T>().First();
        }

        public static T EnclosingOrDefault<T>(this AstNode node) where T:AstNode
        {
            return node.Ancestors.OfType<T>().FirstOrDefault();
        }

        public static IEnumerable<T> Descendants<T>(this AstNode node) where T:AstNode
        {
            return node.Descendants.OfType<T>();
        }
    }
}
