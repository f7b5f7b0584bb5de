/*
 * Builds an identifier for a Cecil parameter and tags it with an ILVariable whose
 * OriginalParameter and Type point back to that parameter.
 */
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class ParameterDefinitionExtensions
    {
        public static IdentifierExpression Reference(this ParameterDefinition p)
        {
            return p.Name.ToIdentifier().WithAnnotation(new ILVariable{ OriginalParameter = p, Type = p.ParameterType });
        }
    }
}
