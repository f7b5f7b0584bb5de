/*
 * Dispatches an annotated AST node to the first rewrite whose method predicate accepts the method
 * the node refers to. The MethodReference annotation is resolved to a definition, and nodes
 * without one are left alone. InvocationRewriter fixes the node type to InvocationExpression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	internal class Rewriter<T> where T : IAnnotatable
	{
		readonly Dictionary<Predicate<MethodDefinition>, Action<T>> _rewrites;

		public Rewriter(Dictionary<Predicate<MethodDefinition>, Action<T>> rewrites)
		{
			_rewrites = rewrites;
		}

		public bool RewriteInvocation(T node)
		{
			var method = MethodDefinitionFor(node);
			if (method == null)
			{
				return false;
			}

			// Every predicate may match; only the first match in the dictionary's enumeration
			// order is applied. The return value tells the caller whether any rewrite ran.
			var apply = from pair in _rewrites where pair.Key.Invoke(method) select pair;
			if (!apply.Any())
			{
				return false;
			}

			apply.First().Value(node);
			return true;
		}

		private static MethodDefinition MethodDefinitionFor(T invocationExpression)
		{
			var methodRef = invocationExpression.Annotation<MethodReference>();
			// An unannotated node yields null, so it counts as not rewritten.
			return methodRef != null ? methodRef.Resolve() : null;
		}
	}

	class InvocationRewriter : Rewriter<InvocationExpression>
	{
		public InvocationRewriter(Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> invocationRewrites)
			: base(invocationRewrites)
		{
		}
	}
}
