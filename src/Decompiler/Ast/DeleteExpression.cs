using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// ActionScript's "delete expression": removes a dynamic property.
	/// Visitors that implement Visitor print it; any other visitor walks its children.
	/// </summary>
	public class DeleteExpression : Expression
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
			if (v != null) v.VisitDeleteExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as DeleteExpression;
			return o != null && ((INode) Expression).DoMatch(o.Expression, match);
		}
	}
}
