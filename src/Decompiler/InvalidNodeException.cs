using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	public class InvalidNodeException : Exception
	{
		public readonly AstNode SourceNode;

		public InvalidNodeException(AstNode sourceNode, string message) : base(message)
		{
			SourceNode = sourceNode;
		}
	}
}
