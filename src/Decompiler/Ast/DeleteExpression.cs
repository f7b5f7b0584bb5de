/*
 * Syntax-tree node for a delete expression, holding its operand as the single Roles.Expression
 * child; a printer that implements the nested Visitor interface writes it.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// ActionScript's "delete expression": removes a dynamic property.
	/// </summary>
	public class DeleteExpression : ActionScriptExpression
	{
		public interface Visitor
		{
			void VisitDeleteExpression(DeleteExpression deleteExpression);
		}

		public Expression Expression
		{
			get { return GetChildByRole(Roles.Expression); }
			set { SetChildByRole(Roles.Expression, value); }
		}

		protected override bool Accept(object visitor)
		{
			var v = visitor as Visitor;
			if (v != null) v.VisitDeleteExpression(this);
			// Returns false, and calls nothing, for a visitor that does not implement Visitor.
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as DeleteExpression;
			// Matches only another delete whose operand matches recursively.
			return o != null && ((INode) Expression).DoMatch(o.Expression, match);
		}
	}
}
