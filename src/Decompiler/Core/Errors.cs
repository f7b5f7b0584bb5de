using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Core
{
	public static class Errors
	{
		public static Exception NotSupported(AstNode node, string message = null)
		{
			return new InvalidNodeException(node, message);
		}

		public static Exception Unexpected(AstNode node, string message)
		{
			return new ConversionException(node, message);
		}
	}
}
