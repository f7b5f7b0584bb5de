/*
 * Classifies Cecil type references for the converter: numbers, enums, structs, delegates, sealed
 * types, and assignability by full name. Most checks resolve the reference through SafeResolve,
 * which turns unsuitable or unresolvable references into null. Each predicate therefore answers
 * false rather than throwing when a definition cannot be loaded.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class TypeReferenceExtensions
    {
        private static TypeDefinition SafeResolve(TypeReference type)
        {
            // Arrays, generic parameters, by-ref and pointer types have no definition of their
            // own, so they are refused before Resolve is tried.
            if (type == null || type.IsArray || type.IsGenericParameter || type.IsByReference || type.IsPointer || type.IsFake()) return null;
            // Any failure while resolving, such as an assembly that cannot be found, is swallowed
            // and reported as null.
            try
            {
                return type.Resolve();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsEnum(this TypeReference type)
        {
            var definition = SafeResolve(type);
            return definition != null && definition.IsEnum;
        }

        public static bool IsPrimitiveNumber(this TypeReference type)
        {
            // Char, Boolean, Decimal and the native-size integers are not counted as numbers.
            switch (type.MetadataType)
            {
                case MetadataType.SByte:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Single:
                case MetadataType.Double:
                    return true;
            }
            return false;
        }

        public static bool IsSealed(this TypeReference type)
        {
            var definition = SafeResolve(type);
            return definition != null && definition.IsSealed;
        }

        /// <summary>
        /// A value type that is neither primitive nor an enum, nor Nullable (which EraseNullableTypes
        /// makes a reference that may be null).
        /// </summary>
        public static bool IsStruct(this TypeReference type)
        {
            // Void and the primitives are rejected without resolving. int gives false, DateTime
            // true and an enum false. Nullable<int> gives false because it resolves to the
            // System.Nullable`1 definition.
            if (type.IsPrimitive || type.MetadataType == MetadataType.Void) return false;
            var definition = SafeResolve(type);
            return definition != null && definition.IsValueType && !definition.IsEnum && !definition.IsPrimitive && definition.FullName != "System.Nullable`1";
        }

        /// <summary>
        /// The name without its generic arity suffix: List`1 gives List.
        /// </summary>
        public static string SimpleName(this TypeReference type)
        {
            var name = type.Name;
            var tick = name.IndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }

        public static bool IsDelegate(this TypeReference type)
        {
            var definition = SafeResolve(type);
            // Only the direct base type is checked, which for every C# delegate is
            // System.MulticastDelegate.
            return definition != null && definition.BaseType != null && (definition.BaseType.FullName == "System.MulticastDelegate" || definition.BaseType.FullName == "System.Delegate");
        }

        public static bool IsCallable(this TypeReference type)
        {
            // The two base delegate types are matched by name, because IsDelegate looks at their
            // base types and not at the types themselves.
            return type.FullName == "System.Delegate" || type.FullName == "System.MulticastDelegate" || type.IsDelegate();
        }

        /// <summary>
        /// Walks the base types and interfaces, comparing full names.
        /// </summary>
        public static bool IsAssignableTo(this TypeReference type, string typeName)
        {
            // Names are compared exactly, so a generic instance such as IList`1<System.Int32>
            // matches only that spelled instance and not IList`1.
            if (type.FullName == typeName) return true;
            var definition = SafeResolve(type);
            if (definition == null) return false;
            // Recurses through each interface's own interfaces and base types. The recursion stops
            // at types that cannot be resolved or have no base type.
            if (definition.Interfaces.Any(i => i.IsAssignableTo(typeName))) return true;
            return definition.BaseType != null && definition.BaseType.IsAssignableTo(typeName);
        }

        public static TypeReference InstantiateGenericType(this TypeReference type, params TypeReference[] arguments)
        {
            // The argument count is not checked against the type's generic parameters.
            var instance = new GenericInstanceType(type);
            foreach (var argument in arguments) instance.GenericArguments.Add(argument);
            return instance;
        }

        public static bool IsArrayOfTypeWhich(this TypeReference type, Func<TypeReference, bool> predicate)
        {
            var arrayType = type as ArrayType;
            // Non-array types, including null, give false without calling the predicate.
            return arrayType != null && predicate(arrayType.ElementType);
        }

        public static bool IsByteArray(this ArrayType type)
        {
            // Any rank counts, so byte[,] qualifies as well as byte[].
            return type.ElementType.MetadataType == MetadataType.Byte;
        }
    }
}
