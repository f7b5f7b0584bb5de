using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	class EraseCompoundAssignmentOperators : DepthFirstAstTransform
	{
		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
		    base.VisitAssignmentExpression(assignmentExpression, data);
            // "a op= b" becomes "a = a op b"; the target is cloned, so side effects inside it are
            // evaluated twice.
            if (assignmentExpression.Operator != AssignmentOperatorType.Assign)
			{
				assignmentExpression.Right.ReplaceWith(new BinaryOperatorExpression(assignmentExpression.Left.Clone(),
																					 BinaryOperator.ForAssignmentOperator(assignmentExpression.Operator),
																					 assignmentExpression.Right.Clone()));
				assignmentExpression.Operator = AssignmentOperatorType.Assign;
			}

			return null;
		}
	}
}
