/*
 * Reads the object a method call is made on, assuming the call target is a member access; the cast
 * throws InvalidCastException otherwise, as for a bare Foo() call.
 */
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
    internal static class InvocationExpressionExtensions
    {
        public static MemberReferenceExpression TargetMemberReferenceExpression(this InvocationExpression invocation)
        {
            return (MemberReferenceExpression)invocation.Target;
        }

        public static Expression TargetObject(this InvocationExpression invocation)
        {
            return invocation.TargetMemberReferenceExpression().Target;
        }
    }
}
