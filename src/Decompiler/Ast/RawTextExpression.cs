using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// Literal ActionScript text in which each {n} stands for the n-th argument expression.
	/// Visitors that implement Visitor print it; any other visitor walks its children.
	/// </summary>
	public class RawTextExpression : Expression
	{
		public interface Visitor
		{
			void VisitRawTextExpression(RawTextExpression rawTextExpression);
		}

		public readonly string Text;

		public RawTextExpression(string text, IEnumerable<Expression> arguments)
		{
			Text = text;
			Arguments.AddRange(arguments);
		}

		public AstNodeCollection<Expression> Arguments
		{
			get { return GetChildrenByRole(Roles.Argument); }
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
			if (v != null) v.VisitRawTextExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as RawTextExpression;
			return o != null && Text == o.Text && Pattern.DoMatchCollection(Roles.Argument, FirstChild, o.FirstChild, match);
		}
	}
}
