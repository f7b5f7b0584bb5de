/*
 * Removes checked(...) wrappers and leaves the inner expression in place. Inner nodes are visited
 * first, so nested wrappers are erased too.
 */
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class EraseCheckedExpressions : DepthFirstAstTransform
	{
		public override object VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
		    base.VisitCheckedExpression(checkedExpression, data);
            checkedExpression.ReplaceWith(checkedExpression.Expression.Detach());
			return null;
		}
	}
}
