/*
 * Rewrites invocations so that arrays can be passed where collection interfaces are expected, and
 * so that two specific calls map to vector-based forms. Children are visited first, so nested
 * invocations are rewritten before their enclosing call. For each invocation annotated with a
 * Cecil MethodReference, arguments are paired with parameter types, and array arguments bound for
 * IEnumerable or ICollection interfaces are wrapped in a VectorAdapter. The InvocationRewriter is
 * then given the table of full-name predicates and their rewrite actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceCollectionAdapters : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;
		private readonly InvocationRewriter _invocationRewriter;
		/// <summary>
		/// Keys match the exact Cecil full name, including return type and parameter list, so any
		/// difference in signature text means no rewrite.
		/// </summary>
		private readonly Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>> _invocationRewrites =
			new Dictionary<Predicate<MethodDefinition>, Action<InvocationExpression>>
			{
				{ m => m.FullName == "System.Array System.Collections.ArrayList::ToArray(System.Type)", RewriteArrayListToArray },
				{ m => m.FullName == "System.Collections.IEnumerator System.Array::GetEnumerator()", RewriteArrayGetEnumerator }
			};

		public IntroduceCollectionAdapters(TypeInference typeInference)
		{
			_typeInference = typeInference;
			_invocationRewriter = new InvocationRewriter(_invocationRewrites);
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);

			var method = invocationExpression.Annotation<MethodReference>();
			if (method == null) return null;

			// Zip pairs arguments with parameters by position and stops at the shorter sequence,
			// so any extra arguments are left unchecked.
			foreach (var t in method.ParameterTypes().Zip(invocationExpression.Arguments, Tuple.Create))
				ReplaceByAdapterIfNeeded(t.Item1, t.Item2);

			_invocationRewriter.RewriteInvocation(invocationExpression);

			return null;
		}

		void ReplaceByAdapterIfNeeded(TypeReference expectedType, Expression expression)
		{
			var actualType = _typeInference.TypeOf(expression);
			// An argument whose type cannot be inferred is left as it is.
			if (actualType == null) return;

			if (actualType.IsArray && IsAdaptableCollectionInterface(expectedType))
				expression.ReplaceWith(VectorAdapterFor(expression));
		}

		static bool IsAdaptableCollectionInterface(TypeReference expectedType)
		{
			// The prefix tests also accept generic and System.Collections.Generic forms, e.g. Name
			// IEnumerable`1 in namespace System.Collections.Generic.
			if (!expectedType.Namespace.StartsWith("System.Collections")) return false;
			return expectedType.Name.StartsWith("IEnumerable") || expectedType.Name.StartsWith("ICollection");
		}

		static AstNode VectorAdapterFor(Expression expression)
		{
			return CollectionAdapterFor("VectorAdapter", expression);
		}

		static AstNode CollectionAdapterFor(string adapterType, Expression expression)
		{
			// The argument is cloned because the original node is the one being replaced by this
			// new creation expression.
			return new ObjectCreateExpression(AstTypeFor("System.Collections", adapterType), expression.Clone());
		}

		static AstType AstTypeFor(string @namespace, string typeName)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, typeName, false);
		}

		static void RewriteArrayListToArray(InvocationExpression invocation)
		{
			// This expects exactly one argument and expects it to be a typeof expression;
			// otherwise Single or the cast throws.
			var typeOf = (TypeOfExpression) invocation.Arguments.Single();
			var arrayElementType = typeOf.Type;

			// For example, list.ToArray(typeof(int)) becomes Vector<int>(list.ToArray()); Detach
			// frees each reused node so it can be placed in the new tree.
			InvocationExpression replacement = new IdentifierExpression("Vector")
				{ TypeArguments = { arrayElementType.Detach() } }
				.Invoke(invocation.TargetObject().Detach().Invoke("ToArray"));
			invocation.ReplaceWith(replacement);
		}

		static void RewriteArrayGetEnumerator(InvocationExpression invocation)
		{
			// For example, arr.GetEnumerator() becomes new VectorAdapterEnumerator(arr).
			invocation.ReplaceWith(CollectionAdapterFor("VectorAdapterEnumerator", invocation.TargetObject().Detach()));
		}
	}
}
