/*
 * Syntax-tree node for ActionScript's in operator. Its operands use BinaryOperatorExpression's
 * Left and Right roles, and that lets EcmaScriptOutputVisitor treat them like a binary operator's
 * operands: a right operand of the same precedence gets parentheses.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// ActionScript's "left in right": whether the object on the right has the property named on the left.
	/// </summary>
	public class InExpression : ActionScriptExpression
	{
		public interface Visitor
		{
			void VisitInExpression(InExpression inExpression);
		}

		public Expression Left
		{
			get { return GetChildByRole(BinaryOperatorExpression.LeftRole); }
			set { SetChildByRole(BinaryOperatorExpression.LeftRole, value); }
		}

		public Expression Right
		{
			get { return GetChildByRole(BinaryOperatorExpression.RightRole); }
			set { SetChildByRole(BinaryOperatorExpression.RightRole, value); }
		}

		protected override bool Accept(object visitor)
		{
			var v = visitor as Visitor;
			if (v != null) v.VisitInExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as InExpression;
			// Matches only another in expression whose left and right operands both match.
			return o != null && ((INode) Left).DoMatch(o.Left, match) && ((INode) Right).DoMatch(o.Right, match);
		}
	}
}
