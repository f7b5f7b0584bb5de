/*
 * Replaces calls to the operator methods FlashCorlib recognizes with the matching operator syntax:
 * 'in' becomes an in-expression and 'delete' a delete-expression. Arguments are visited first, so
 * nested calls are rewritten before the outer one is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class EraseASOperatorsCalls : DepthFirstAstTransform
	{
		static readonly Dictionary<string, Func<InvocationExpression, Expression>> _asOperators =
			new Dictionary<string, Func<InvocationExpression, Expression>>
				{
					{"in", In},
					{"delete", Delete}
				};


		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			var methodRef = invocationExpression.Annotation<Mono.Cecil.MethodReference>();
			
			if(methodRef == null)
				return null;
			if(!FlashCorlib.IsASOperatorsMethod(methodRef))
				return null;
            
            // The method name picks the builder, so a recognized method named anything other than
            // in or delete throws KeyNotFoundException.
            invocationExpression.ReplaceWith(_asOperators[methodRef.Name](invocationExpression));
			return null;
		}

		static Expression Delete(InvocationExpression expression)
		{
			return new DeleteExpression
					   {
						   Expression = expression.Arguments.Single().Detach()
					   };
		}

		static Expression In(InvocationExpression expression)
		{
			// Uses the first two detached arguments as left and right operands, whereas Delete
			// requires exactly one argument.
			var args = expression.Arguments.DetachAll().ToArray();
			return new InExpression
					   {
						   Left = args[0],
						   Right = args[1]
					   };
		}
	}
}
