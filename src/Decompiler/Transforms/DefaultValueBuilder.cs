using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Default values of CLI types: a literal for primitives and references, and for value types,
	/// enums and serializable types a call of the static method that DefaultValueMethodBuilder adds.
	/// </summary>
	public static class DefaultValueBuilder
	{
		public const string DefaultValueMethodName = "$DefaultValue";

		public static Expression DefaultValueFor(TypeReference type)
		{
			if (type.MetadataType == MetadataType.Boolean) return false.ToExpression();
			if (type.IsPrimitiveNumber() || type.MetadataType == MetadataType.Char) return 0.ToExpression();
			if (type.IsStruct() || type.IsEnum()) return ActionScriptAstNodeBuilder.AstTypeFor(type).DefaultValueOf();
			return new NullReferenceExpression();
		}

		/// <summary>
		/// T.$DefaultValue(), typed as T.
		/// </summary>
		public static Expression DefaultValueOf(this AstType type)
		{
			return type.Invoke(DefaultValueMethodName).WithTypeInformation(type.OptionalTypeReference());
		}

		/// <summary>
		/// T.$DefaultValue uncalled, as a factory function.
		/// </summary>
		public static Expression DefaultValueFunctionReferenceFor(AstType type)
		{
			return type.Member(DefaultValueMethodName);
		}
	}
}
