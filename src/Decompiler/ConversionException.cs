using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	public class ConversionException : Exception
	{
		public readonly AstNode SourceNode;

		public ConversionException(AstNode sourceNode, string message) : base(message)
		{
			SourceNode = sourceNode;
		}
	}
}
