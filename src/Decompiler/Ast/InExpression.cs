using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// ActionScript's "left in right": whether the object on the right has the property named on the left.
	/// Visitors that implement Visitor print it; any other visitor walks its children.
	/// </summary>
	public class InExpression : Expression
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
			if (v != null) v.VisitInExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as InExpression;
			return o != null && ((INode) Left).DoMatch(o.Left, match) && ((INode) Right).DoMatch(o.Right, match);
		}
	}
}
