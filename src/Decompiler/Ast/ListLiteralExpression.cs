/*
 * Syntax-tree node for an array literal whose items are Roles.Expression children, kept in the
 * order given to the constructor; the printer writes them between square brackets.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// An array literal, [a, b].
	/// </summary>
	public class ListLiteralExpression : ActionScriptExpression
	{
		public interface Visitor
		{
			void VisitListLiteralExpression(ListLiteralExpression listLiteralExpression);
		}

		public ListLiteralExpression(IEnumerable<Expression> items)
		{
			Items.AddRange(items);
		}

		public AstNodeCollection<Expression> Items
		{
			get { return GetChildrenByRole(Roles.Expression); }
		}

		protected override bool Accept(object visitor)
		{
			var v = visitor as Visitor;
			if (v != null) v.VisitListLiteralExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as ListLiteralExpression;
			// Both child lists are walked from their first child, so items are compared one by one
			// in order.
			return o != null && Pattern.DoMatchCollection(Roles.Expression, FirstChild, o.FirstChild, match);
		}
	}
}
