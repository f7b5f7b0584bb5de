/*
 * Queries and rebuilds Cecil method references: parameter types, whether the return type is not
 * void, a readable signature, and a copy of the method whose declaring type is closed with given
 * type arguments. Signature joins the parameter type names, as in Add(System.Int32,
 * System.String).
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class MethodReferenceExtensions
    {
        public static IEnumerable<TypeReference> ParameterTypes(this MethodReference method)
        {
            return method.Parameters.Select(p => p.ParameterType);
        }

        public static bool HasNonVoidReturnType(this MethodReference method)
        {
            return method.ReturnType.MetadataType != MetadataType.Void;
        }

        public static string Signature(this MethodReference method)
        {
            return method.Name + "(" + method.ParameterTypes().CommaSeparatedListOf(a => a.ToString()) + ")";
        }

        public static MethodReference RealizeFromGenericDeclaringType(this MethodReference self, params TypeReference[] arguments)
        {
            // The arguments close only the declaring type; the return and parameter types are
            // copied unchanged, so they may still name generic parameters as written.
            var containingType = self.DeclaringType.InstantiateGenericType(arguments);

            var method = new MethodReference(self.Name, self.ReturnType)
            {
                DeclaringType = containingType,
                HasThis = self.HasThis,
                ExplicitThis = self.ExplicitThis,
                CallingConvention = self.CallingConvention                
            };

            foreach (var parameter in self.Parameters)
                method.Parameters.Add(new ParameterDefinition(parameter.ParameterType));

            foreach (var genericParameter in self.GenericParameters)
                method.GenericParameters.Add(new GenericParameter(genericParameter.Name, method));

            return method;
        }
    }
}
