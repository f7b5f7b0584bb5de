using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript computes int and uint arithmetic in Number, so a quotient keeps its fraction and
	/// a product or a uint difference leaves the integer range. Divisions and multiplications of
	/// 32-bit integers, and uint additions and subtractions, are wrapped in the conversion to their
	/// result type, which truncates toward zero and wraps as C# does: a / b becomes int(a / b).
	/// (Products beyond 2^53 lose their low bits before the conversion.)
	/// </summary>
	public class PreserveIntegerMathSemantics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public PreserveIntegerMathSemantics(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);
			var type = _typeInference.TypeOf(binaryOperatorExpression) ?? _typeInference.TypeOf(binaryOperatorExpression.Left);
			if (type == null || !NeedsConversion(binaryOperatorExpression.Operator, type.MetadataType)) return null;
			binaryOperatorExpression.ReplaceWith(e => ConversionTo(type, (Expression) e));
			return null;
		}

		private static bool NeedsConversion(BinaryOperatorType @operator, MetadataType type)
		{
			switch (@operator)
			{
				case BinaryOperatorType.Divide:
				case BinaryOperatorType.Multiply:
					return type == MetadataType.Int32 || type == MetadataType.UInt32;
				case BinaryOperatorType.Add:
				case BinaryOperatorType.Subtract:
					return type == MetadataType.UInt32;
			}
			return false;
		}

		/// <summary>
		/// int(expression) or uint(expression), typed as the CLI type.
		/// </summary>
		public static Expression ConversionTo(TypeReference type, Expression expression)
		{
			return ApplyTypeMappings.BuiltinActionScriptTypeNameFor(type.FullName).ToIdentifier().Invoke(expression).WithTypeInformation(type);
		}
	}
}
