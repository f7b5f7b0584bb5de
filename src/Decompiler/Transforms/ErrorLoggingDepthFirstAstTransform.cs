using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// A depth-first transform whose errors name the node where they happened: an exception that
	/// does not carry a node yet is wrapped in a ConversionException of the innermost node being
	/// visited, so the failed type is logged with that node's source location.
	/// </summary>
	public class ErrorLoggingDepthFirstAstTransform : DepthFirstAstTransform
	{
		protected override object VisitChildren(AstNode node, object data)
		{
			AstNode next;
			for (var child = node.FirstChild; child != null; child = next)
			{
				// The next sibling is taken first, since visiting may replace the child.
				next = child.NextSibling;
				try
				{
					child.AcceptVisitor(this, data);
				}
				catch (Exception e) when (!(e is ConversionException))
				{
					throw new ConversionException(child, e.Message, e);
				}
			}
			return default(object);
		}
	}
}
