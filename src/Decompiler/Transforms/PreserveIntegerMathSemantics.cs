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
	/// A product that can pass 2^53 is split so that no low bit is lost: a * b becomes
	/// int((a * (b &gt;&gt; 16) &lt;&lt; 16) + a * (b &amp; 65535)), where a and b are variables,
	/// literals or field reads (other operands are left as they are). Casts to the narrower integer
	/// types keep their low bits, and casts of float and double to long drop the fraction. A long
	/// division of variables or literals drops the remainder first, which is exact below 2^53:
	/// a / b becomes (a - a % b) / b.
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
			if (type != null && IsLong(type) && binaryOperatorExpression.Operator == BinaryOperatorType.Divide
				&& EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(binaryOperatorExpression.Left) && EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(binaryOperatorExpression.Right))
			{
				var left = binaryOperatorExpression.Left;
				var right = binaryOperatorExpression.Right;
				var remainder = new BinaryOperatorExpression(left.Clone(), BinaryOperatorType.Modulus, right.Clone());
				left.ReplaceWith(new ParenthesizedExpression(left.Clone().Minus(remainder)));
				return null;
			}
			if (type == null || !NeedsConversion(binaryOperatorExpression.Operator, type.MetadataType)) return null;
			var result = binaryOperatorExpression.Operator == BinaryOperatorType.Multiply ? ExactProduct(binaryOperatorExpression) : binaryOperatorExpression;
			result.ReplaceWith(e => ConversionTo(type, (Expression) e));
			return null;
		}

		/// <summary>
		/// A literal factor is split at compile time; one below 2^21 needs no split at all.
		/// </summary>
		private static Expression ExactProduct(BinaryOperatorExpression product)
		{
			var literal = product.Left as PrimitiveExpression ?? product.Right as PrimitiveExpression;
			var factor = literal ?? product.Right;
			var other = factor == product.Left ? product.Right : product.Left;
			var value = literal == null ? 0 : System.Convert.ToInt64(literal.Value);
			if (literal != null && System.Math.Abs(value) < 1 << 21 || !EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(other) || !EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(factor)) return product;
			var high = literal != null ? (Expression) new PrimitiveExpression((int) value >> 16) : new BinaryOperatorExpression(factor.Clone(), BinaryOperatorType.ShiftRight, new PrimitiveExpression(16));
			var low = literal != null ? (Expression) new PrimitiveExpression(value & 65535) : new BinaryOperatorExpression(factor.Clone(), BinaryOperatorType.BitwiseAnd, new PrimitiveExpression(65535));
			var exact = new BinaryOperatorExpression(other.Clone().Times(high), BinaryOperatorType.ShiftLeft, new PrimitiveExpression(16)).Plus(other.Clone().Times(low));
			product.ReplaceWith(exact);
			return exact;
		}

		/// <summary>
		/// A cast to an integer type narrower than int keeps the low bits only, as C# does: the
		/// operand of (byte)x becomes x &amp; 255, that of (short)x becomes x &lt;&lt; 16 &gt;&gt; 16.
		/// A float or double cast to long drops its fraction toward zero: (long)d becomes d - d % 1.
		/// </summary>
		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);
			var type = castExpression.Type.OptionalTypeReference();
			var operandType = _typeInference.TypeOf(castExpression.Expression);
			if (type == null || operandType == null || operandType.MetadataType == type.MetadataType || !operandType.IsPrimitiveNumber()) return null;
			if (IsLong(type) && (operandType.MetadataType == MetadataType.Single || operandType.MetadataType == MetadataType.Double))
			{
				Expression first;
				var again = EraseNullCoalescingOperators.EvaluatedOnce(castExpression, castExpression.Expression.Detach(), new PrimitiveType("Number"), out first);
				castExpression.Expression = new ParenthesizedExpression(first.Minus(new BinaryOperatorExpression(again, BinaryOperatorType.Modulus, new PrimitiveExpression(1)))).WithTypeInformation(operandType);
				return null;
			}
			var bits = type.MetadataType == MetadataType.Byte || type.MetadataType == MetadataType.SByte ? 8
				: type.MetadataType == MetadataType.Int16 || type.MetadataType == MetadataType.UInt16 || type.MetadataType == MetadataType.Char ? 16 : 0;
			if (bits == 0) return null;
			var signed = type.MetadataType == MetadataType.SByte || type.MetadataType == MetadataType.Int16;
			castExpression.Expression.ReplaceWith(e => new ParenthesizedExpression(signed
				? new BinaryOperatorExpression(new BinaryOperatorExpression((Expression) e, BinaryOperatorType.ShiftLeft, new PrimitiveExpression(32 - bits)), BinaryOperatorType.ShiftRight, new PrimitiveExpression(32 - bits))
				: new BinaryOperatorExpression((Expression) e, BinaryOperatorType.BitwiseAnd, new PrimitiveExpression((1 << bits) - 1))).WithTypeInformation(operandType));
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

		internal static bool IsLong(TypeReference type)
		{
			return type.MetadataType == MetadataType.Int64 || type.MetadataType == MetadataType.UInt64;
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
