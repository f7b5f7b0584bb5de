using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// An array literal, [a, b].
	/// Visitors that implement Visitor print it; any other visitor walks its children.
	/// </summary>
	public class ListLiteralExpression : Expression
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

		public override void AcceptVisitor(IAstVisitor visitor)
		{
			if (!Accept(visitor)) foreach (var child in Children) child.AcceptVisitor(visitor);
		}

		public override T AcceptVisitor<T>(IAstVisitor<T> visitor)
		{
			if (!Accept(visitor)) foreach (var child in Children) child.AcceptVisitor(visitor);
			return default(T);
		}

		public override S AcceptVisitor<T, S>(IAstVisitor<T, S> visitor, T data)
		{
			if (!Accept(visitor)) foreach (var child in Children) child.AcceptVisitor(visitor, data);
			return default(S);
		}

		bool Accept(object visitor)
		{
			var v = visitor as Visitor;
			if (v != null) v.VisitListLiteralExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as ListLiteralExpression;
			return o != null && Pattern.DoMatchCollection(Roles.Expression, FirstChild, o.FirstChild, match);
		}
	}
}
