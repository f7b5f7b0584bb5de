/*
 * Syntax-tree node for literal text whose argument expressions are stored as Roles.Argument
 * children. Two such nodes match only when the text is identical and the arguments match. The
 * printer wraps each argument unless it is primary, so a + b placed in {0} comes out as (a + b).
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// Literal ActionScript text in which each {n} stands for the n-th argument expression.
	/// </summary>
	public class RawTextExpression : ActionScriptExpression
	{
		public interface Visitor
		{
			void VisitRawTextExpression(RawTextExpression rawTextExpression);
		}

		/// <summary>
		/// Written verbatim except for its {n} holes; the text is never parsed as syntax.
		/// </summary>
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

		protected override bool Accept(object visitor)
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
