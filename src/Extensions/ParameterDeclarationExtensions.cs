/*
 * Reads the Cecil ParameterDefinition attached to a parameter declaration and builds typed
 * identifier references to the parameter. MandatoryDefinition throws through Errors.Unexpected
 * when the annotation is absent, while Definition returns null. Reference takes its type from that
 * annotation when present and otherwise from the declared AST type through OptionalTypeReference.
 */
using cil2as.Decompiler.Core;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class ParameterDeclarationExtensions
    {
        public static ParameterDefinition MandatoryDefinition(this ParameterDeclaration parameter)
        {
            var definition = parameter.Definition();
            if (definition == null)
                throw Errors.Unexpected(parameter, "ParameterDefinition missing from node.");
            return definition;
        }

        public static ParameterDefinition Definition(this ParameterDeclaration parameter)
        {
            return parameter.Annotation<ParameterDefinition>();
        }

        public static bool IsOut(this ParameterDeclaration parameter)
        {
            return parameter.ParameterModifier == ParameterModifier.Out;
        }

        public static IdentifierExpression Reference(this ParameterDeclaration parameter)
        {
            return parameter.Name.ToIdentifier().WithTypeInformation(parameter.ParameterType());
        }

        private static TypeReference ParameterType(this ParameterDeclaration parameter)
        {
            var parameterDefinition = parameter.Definition();
            // Prefers the Cecil parameter type; the AST type is used only for declarations that
            // carry no definition.
            return parameterDefinition != null
                ? parameterDefinition.ParameterType
                : parameter.Type.OptionalTypeReference();
        }
    }
}
