/*
 * Name- and signature-based tests on Cecil method definitions that tell conversion operators and
 * plain property accessors apart from indexer accessors.
 */
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class MethodDefinitionExtensions
    {
        public static bool IsConversionOperator(this MethodDefinition method)
        {
            return method.Name == "op_Implicit" || method.Name == "op_Explicit";
        }

        public static bool IsSimpleGetter(this MethodDefinition method)
        {
            // Indexer getters take index parameters, so they fail this test, just as indexer
            // setters fail the one-parameter test below.
            return method.IsGetter && method.Parameters.Count == 0;
        }

        public static bool IsSimpleSetter(this MethodDefinition method)
        {
            return method.IsSetter && method.Parameters.Count == 1;
        }

        public static bool IsSimplePropertyAccessor(this MethodDefinition method)
        {
            return method.IsSimpleGetter() || method.IsSimpleSetter();
        }

        /// <summary>
        /// The accessor's name without its get_ or set_ prefix.
        /// </summary>
        public static string PropertyName(this MethodDefinition method)
        {
            // Assumes a four-character prefix; a name shorter than four characters throws.
            return method.Name.Substring(4);
        }
    }
}
