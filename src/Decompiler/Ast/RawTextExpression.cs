using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	public class RawTextExpression : Expression
	{
		public interface Visitor
		{
			void VisitRawTextExpression(RawTextExpression rawTextExpression);
		}

		public readonly string Text;
		public readonly List<Expression> Arguments = new List<Expression>();

		public RawTextExpression(string text, IEnumerable<Expression> arguments)
		{
			Text = text;
			Arguments.AddRange(arguments);
		}

		public override void AcceptVisitor(IAstVisitor visitor)
		{
			throw new NotImplementedException();
		}

		public override T AcceptVisitor<T>(IAstVisitor<T> visitor)
		{
			throw new NotImplementedException();
		}

		public override S AcceptVisitor<T, S>(IAstVisitor<T, S> visitor, T data)
		{
			throw new NotImplementedException();
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			throw new NotImplementedException();
		}
	}
}
