/*
 * Field and method lookups on a Cecil type definition.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class TypeDefinitionExtensions
    {
        public static IEnumerable<FieldDefinition> MutableInstanceFields(this TypeDefinition type)
        {
            // IsLiteral marks const fields and IsInitOnly marks readonly ones.
            return type.Fields.Where(f => !f.IsStatic && !f.IsLiteral && !f.IsInitOnly);
        }

        public static MethodDefinition GetMethod(this TypeDefinition type, string name)
        {
            // Returns the first overload with that name and throws when no method has it.
            return type.Methods.First(m => m.Name == name);
        }
    }
}
