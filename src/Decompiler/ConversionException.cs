using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	/// <summary>
	/// A type failed to convert at SourceNode, for a reason the log should show with its stack
	/// trace (an unexpected state, or an error raised while a transform visited the node).
	/// </summary>
	public class ConversionException : Exception
	{
		public readonly AstNode SourceNode;

		public ConversionException(AstNode sourceNode, string message, Exception innerException = null) : base(message, innerException)
		{
			SourceNode = sourceNode;
		}
	}
}
