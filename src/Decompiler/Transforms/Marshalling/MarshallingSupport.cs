/*
 * Decides whether a type can be marshalled. Three kinds qualify: a sequential-layout struct whose
 * mutable instance fields all have supported types, a qualifying class from the UnityEngine
 * assembly and namespace, or any type carrying a MarshallOnlyFirstField attribute. Field types are
 * checked recursively, so a struct passes only if every nested struct field also passes. Array
 * fields pass only through FilterArrayType's narrower list of element types. Filter and
 * FilterArrayType wrap the same checks as FilteringResult values with a refusal message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Extensions;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace cil2as.Decompiler.Transforms.Marshalling
{
    static class MarshallingSupport
    {
        /// <summary>
        /// Controls whether string fields, and class fields that are not UnityEngine objects, are
        /// accepted.
        /// </summary>
        private static bool _semiSupportEnabled = true;

        public static bool IsSupported(TypeDefinition type)
        {
            return IsSupportedValueType(type) || IsSupportedClass(type) || IsAnnotatedWithOnlyMarshallFirstFieldAttribute(type);
        }

        public static bool IsAnnotatedWithOnlyMarshallFirstFieldAttribute(TypeDefinition type)
        {
            // Matched by simple name only, so any attribute type with this name counts, whatever
            // its namespace.
            return type.CustomAttributes.Any(a => a.AttributeType.Name == "MarshallOnlyFirstField");
        }

        private static bool IsSupportedValueType(TypeDefinition type)
        {
            return type.IsValueType
                && type.IsSequentialLayout
                && type.MutableInstanceFields().All(HasSupportedType);
        }

        private static bool IsSupportedClass(TypeDefinition type)
        {
            return type.Module.Assembly.Name.Name == "UnityEngine"
                && type.Namespace == "UnityEngine"
                && type.HasFields
                && !type.IsValueType
                && !type.IsEnum
                && !type.IsInterface
                && !UnityEngineTypePredicates.IsUnityEngineObject(type)
                && !AllBaseTypesOf(type).Any(IsSupported)
                && type.MutableInstanceFields().All(HasSupportedType);
        }

        private static IEnumerable<TypeDefinition> AllBaseTypesOf(TypeDefinition type)
        {
            // Stops at System.Object. For a class deriving directly from Object, the sequence is
            // just Object itself.
            if (type.MetadataType == MetadataType.Object) yield break;

            var baseType = type.BaseType.CheckedResolve();
            yield return baseType;
            foreach (var bt in AllBaseTypesOf(baseType))
                yield return bt;
        }

        private static bool HasSupportedType(FieldDefinition f)
        {
            return IsSupportedFieldType(f.FieldType);
        }

        private static bool IsSupportedFieldType(TypeReference fieldType)
        {
            switch (fieldType.MetadataType)
            {
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.IntPtr:
                    return true;

                case MetadataType.String:
                    return _semiSupportEnabled;

                case MetadataType.Class:
                    return _semiSupportEnabled || UnityEngineTypePredicates.IsUnityEngineObject(fieldType);

                case MetadataType.ValueType:
                    var d = fieldType.CheckedResolve();
                    // Enums are accepted whatever their underlying type. Other structs recurse
                    // through IsSupported.
                    return d.IsEnum || IsSupported(d);

                case MetadataType.Array:
                    // Arrays reuse the array filter, so float[] passes but short[] is refused.
                    return FilterArrayType((ArrayType) fieldType).HasBeenAccepted;

                default:
                    return false;
            }
        }

        public static FilteringResult Filter(TypeReference type)
        {
            return IsSupported(type.CheckedResolve())
                       ? FilteringResult.Accepted
                       : FilteringResult.Refused("marshalling of type {0} is not supported", type);
        }

        public static FilteringResult FilterArrayType(ArrayType arrayType)
        {
            var elementType = arrayType.ElementType;
            switch (elementType.MetadataType)
            {
                case MetadataType.Single:
                case MetadataType.String:
                case MetadataType.Class:
                case MetadataType.Byte:
                case MetadataType.Int32:
                    return FilteringResult.Accepted;

                case MetadataType.ValueType:
                    // Struct elements go through Filter, which resolves the element type and
                    // applies IsSupported.
                    return Filter(elementType);

                default:
                    return FilteringResult.Refused("marshalling of array {0} is not supported", arrayType);
            }
        }

    }
}
