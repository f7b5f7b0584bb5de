using System;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Core
{
	/// <summary>
	/// The exceptions the transforms throw; each carries the node so the log shows its source line.
	/// </summary>
	public static class Errors
	{
		/// <summary>
		/// Without a message, the node's first line of C# text names the refused construct.
		/// </summary>
		public static Exception NotSupported(AstNode node, string message = null)
		{
			return new InvalidNodeException(node, "Not supported: " + (message ?? node.ToString().Split('\n').First().Trim()));
		}

		public static Exception Unexpected(AstNode node, string message)
		{
			return new ConversionException(node, message);
		}
	}
}
