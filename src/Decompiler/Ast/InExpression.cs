using System;
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	public class InExpression : Expression
	{
		public Expression Left { get; set; }
		public Expression Right { get; set; }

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
