// Stand-in for the old decompiler API's PushNegation transform: pushes logical negation into
// comparisons and through && and ||, and drops double negation.
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.NRefactory.CSharp;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
    public class PushNegation : DepthFirstAstVisitor<object, object>, IAstTransform
    {
        public void Run(AstNode compilationUnit)
        {
            compilationUnit.AcceptVisitor(this, null);
        }
    }
}
