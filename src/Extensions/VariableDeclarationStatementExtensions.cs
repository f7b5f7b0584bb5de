using System.Linq;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
    internal static class VariableDeclarationStatementExtensions
    {
        /// <summary>
        /// The declared variable's identifier, typed as the declaration's type so later transforms
        /// (EraseArrays on an array variable) know what it holds.
        /// </summary>
        public static Expression Reference(this VariableDeclarationStatement node)
        {
            return new IdentifierExpression(node.VariableName()).WithTypeInformation(node.Type.OptionalTypeReference());
        }

        public static string VariableName(this VariableDeclarationStatement node)
        {
            return node.Variables.Single().Name;
        }
    }
}
