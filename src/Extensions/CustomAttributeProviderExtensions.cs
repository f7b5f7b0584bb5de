/*
 * Tests Cecil members for custom attributes, either by exact full type name or by any predicate;
 * the name form and IsCompilerGenerated both go through the predicate overload.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class CustomAttributeProviderExtensions
    {
        public static bool HasCustomAttribute(this ICustomAttributeProvider definition, string fullAttributeTypeName)
        {
            // Compares FullName exactly, so the namespace must be included, as in
            // System.ObsoleteAttribute.
            return definition.HasCustomAttribute(attr => attr.AttributeType.FullName == fullAttributeTypeName);
        }

        public static bool HasCustomAttribute(this ICustomAttributeProvider definition, Func<CustomAttribute, bool> attributePredicate)
        {
            // HasCustomAttributes is checked first, so a member without attributes returns false
            // without reading the collection.
            return definition.HasCustomAttributes && definition.CustomAttributes.Any(attributePredicate);
        }

        public static bool IsCompilerGenerated(this ICustomAttributeProvider field)
        {
            return field.HasCustomAttribute("System.Runtime.CompilerServices.CompilerGeneratedAttribute");
        }
    }
}
