using System.Linq;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
    internal static class VariableDeclarationStatementExtensions
    {
        public static Expression Reference(this VariableDeclarationStatement node)
        {
            return new IdentifierExpression(node.VariableName());
        }

        public static string VariableName(this VariableDeclarationStatement node)
        {
            return node.Variables.Single().Name;
        }
    }
}
