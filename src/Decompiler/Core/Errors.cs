using System;
using System.Text.RegularExpressions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Core
{
	/// <summary>
	/// The exceptions the transforms throw; each carries the node so the log shows its source line.
	/// </summary>
	public static class Errors
	{
		/// <summary>
		/// Without a message, the node's C# text on one line (cut after 60 characters) names the
		/// refused construct.
		/// </summary>
		public static Exception NotSupported(AstNode node, string message = null)
		{
			var text = Regex.Replace(node.ToString(), @"\s+", " ").Trim();
			return new InvalidNodeException(node, "Not supported: " + (message ?? (text.Length > 60 ? text.Substring(0, 57) + "..." : text)));
		}

		public static Exception Unexpected(AstNode node, string message)
		{
			return new ConversionException(node, message);
		}
	}
}
