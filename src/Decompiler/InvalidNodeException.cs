using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	/// <summary>
	/// The source uses a construct the converter refuses; the message says which, so the log
	/// needs no stack trace.
	/// </summary>
	public class InvalidNodeException : ConversionException
	{
		public InvalidNodeException(AstNode sourceNode, string message) : base(sourceNode, message)
		{
		}
	}
}
