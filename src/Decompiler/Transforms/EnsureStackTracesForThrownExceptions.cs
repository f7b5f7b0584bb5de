/*
 * Wraps the expression of each throw in a WithStackTrace call, for example 'throw e' becomes
 * 'throw e.WithStackTrace()'. Rethrows without an expression and plain primitive Error creations
 * are left as they are.
 */
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Transforms
{
	class EnsureStackTracesForThrownExceptions : DepthFirstAstTransform
	{
		/// <summary>
		/// Matches 'new Error()' and 'new Error(x)', with at most one argument of any kind.
		/// </summary>
		static readonly INode PrimitiveErrorPattern = new ObjectCreateExpression(new PrimitiveType("Error"),
                                                                    (Expression) new OptionalNode(new AnyNode()));

		public override object VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
		    base.VisitThrowStatement(throwStatement, data);
            if (throwStatement.Expression.IsNull || PrimitiveErrorPattern.IsMatch(throwStatement.Expression))
                return null;
            throwStatement.Expression.ReplaceWith(throwStatement.Expression.Clone().Invoke("WithStackTrace"));
            return null;
		}
	}
}
