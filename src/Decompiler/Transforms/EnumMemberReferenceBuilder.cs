/*
 * Builds enum value expressions. ValueOf yields 'T.ValueOf(x)' annotated with T's type reference,
 * Value yields 'e.value', and ValueOfFunction yields the member 'T.ValueOf' without calling it.
 */
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal static class EnumMemberReferenceBuilder
	{
		public const string ValueOfMethodName = "ValueOf";
		public const string ValueFieldName = "value";

		public static Expression ValueOf(AstType type, Expression argument)
		{
			return type
				.Invoke(ValueOfMethodName, argument)
				.WithTypeInformation(type.MandatoryTypeReference());
		}

		public static Expression ValueOf(TypeReference enumType, Expression argument)
		{
			return ValueOf(ActionScriptAstNodeBuilder.AstTypeFor(enumType), argument);
		}

		public static Expression Value(Expression expression)
		{
			return expression.Member(ValueFieldName);
		}

		public static Expression ValueOfFunction(AstType enumType)
		{
			return enumType.Member(ValueOfMethodName);
		}
	}
}
