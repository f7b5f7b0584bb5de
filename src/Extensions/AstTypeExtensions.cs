/*
 * Answers questions about an AstType by reading the Mono.Cecil TypeReference stored in its
 * annotations. Each predicate returns false for a type node that carries no such annotation, while
 * MandatoryTypeReference throws instead.
 */
using ICSharpCode.NRefactory.CSharp;

using Mono.Cecil;

using cil2as.Decompiler.Transforms;

namespace cil2as.Extensions
{
    static class AstTypeExtensions
    {
        public static MemberType MakeMemberType(this AstType type, string memberName)
        {
            // Produces the Target.MemberName form of a qualified type.
            return new MemberType
            {
                Target = type,
                MemberName = memberName
            };
        }

        public static bool IsAssignableTo(this AstType astType, string typeName)
        {
            var type = astType.OptionalTypeReference();
            return type != null && type.IsAssignableTo(typeName);
        }

        public static bool IsEnum(this AstType astType)
        {
            var type = astType.OptionalTypeReference();
            return type != null && type.IsEnum();
        }

        public static bool IsDelegate(this AstType astType)
        {
            var type = astType.OptionalTypeReference();
            return type != null && type.IsDelegate();
        }

        public static bool IsCallable(this AstType astType)
        {
            var type = astType.OptionalTypeReference();
            return type != null && type.IsCallable();
        }

        public static bool IsInterface(this AstType astType)
        {
            // A synthetic-interface annotation counts as an interface even when no type reference
            // is attached.
            if (astType.Annotation<ActionScriptAstNodeBuilder.SyntheticInterface>()!=null)
                return true;
            var type = astType.OptionalTypeReference();
            return type != null && type.CheckedResolve().IsInterface;
        }

        public static TypeReference MandatoryTypeReference(this AstType type)
        {
            var typeReference = type.OptionalTypeReference();
            // Throws for type nodes built without a TypeReference annotation.
            if (typeReference == null)
                throw new System.InvalidOperationException(string.Format("Expecting a type reference for {0}!", type));
            return typeReference;
        }

        public static Expression ValueOf(this AstType enumType, Expression value)
        {
            // Delegates to EnumMemberReferenceBuilder, the same call the unmarshalling code uses
            // for enum fields.
            return EnumMemberReferenceBuilder.ValueOf(enumType, value);
        }

        public static TypeReference OptionalTypeReference(this AstType type)
        {
            return type.Annotation<TypeReference>();
        }

    }
}
