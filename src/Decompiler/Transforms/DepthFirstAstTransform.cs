/*
 * Base for the transforms. Run starts a depth-first visit at any node, and raw text expressions
 * get their argument expressions visited in turn.
 */
using cil2as.Decompiler.Ast;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public class DepthFirstAstTransform : DepthFirstAstVisitor<object, object>, IAstTransform, RawTextExpression.Visitor
	{
		public void Run(AstNode node)
		{
			node.AcceptVisitor(this, null);
		}

	    public void VisitRawTextExpression(RawTextExpression rawTextExpression)
		{
	        foreach (var expression in rawTextExpression.Arguments)
	        {
	            Run(expression);
	        }
		}
	}
}
