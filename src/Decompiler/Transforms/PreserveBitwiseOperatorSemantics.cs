using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript's bitwise operators give signed 32-bit results. On uint operands, "&amp;", "|",
	/// "^", "&lt;&lt;" and "~" are wrapped in uint(...) so that a set top bit stays positive, and
	/// "&gt;&gt;" becomes the unsigned shift "&gt;&gt;&gt;", which does not copy the top bit. Shifts of
	/// longs, which ActionScript would cut to 32 bits, become a * Math.pow(2, s) and
	/// Math.floor(a / Math.pow(2, s)), exact below 2^53. "&amp;", "|" and "^" of longs that are
	/// variables, literals or field reads work on the high and the low 32 bits apart:
	/// (Math.floor(a / 2^32) &amp; Math.floor(b / 2^32)) * 2^32 + uint(a &amp; b); ~a of a long is -a - 1.
	/// </summary>
	public class PreserveBitwiseOperatorSemantics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public PreserveBitwiseOperatorSemantics(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);
			var @operator = binaryOperatorExpression.Operator;
			if (!IsBitwise(@operator)) return null;

			var type = _typeInference.TypeOf(binaryOperatorExpression) ?? _typeInference.TypeOf(binaryOperatorExpression.Left);
			if (type != null && PreserveIntegerMathSemantics.IsLong(type) && (@operator == BinaryOperatorType.ShiftLeft || @operator == BinaryOperatorType.ShiftRight))
			{
				var power = new TypeReferenceExpression(new PrimitiveType("Math")).Invoke("pow", new PrimitiveExpression(2), binaryOperatorExpression.Right.Detach());
				var left = binaryOperatorExpression.Left.Detach();
				binaryOperatorExpression.ReplaceWith(@operator == BinaryOperatorType.ShiftLeft
					? left.Times(power)
					: new TypeReferenceExpression(new PrimitiveType("Math")).Invoke("floor", new BinaryOperatorExpression(left, BinaryOperatorType.Divide, power)).WithTypeInformation(type));
				return null;
			}
			if (type != null && PreserveIntegerMathSemantics.IsLong(type) && EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(binaryOperatorExpression.Left) && EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(binaryOperatorExpression.Right))
			{
				var low = "uint".ToIdentifier().Invoke(new BinaryOperatorExpression(binaryOperatorExpression.Left.Clone(), @operator, binaryOperatorExpression.Right.Clone()));
				var high = new BinaryOperatorExpression(HighWord(binaryOperatorExpression.Left.Detach()), @operator, HighWord(binaryOperatorExpression.Right.Detach()));
				binaryOperatorExpression.ReplaceWith(high.Times(new PrimitiveExpression(4294967296)).Plus(low).WithTypeInformation(type));
				return null;
			}
			if (!IsUnsigned(type) || (@operator != BinaryOperatorType.ShiftRight && IsOperandOfUnsignedBitwiseOperator(binaryOperatorExpression))) return null;
			if (@operator == BinaryOperatorType.ShiftRight)
			{
				var operands = new[] { binaryOperatorExpression.Left.Detach(), binaryOperatorExpression.Right.Detach() };
				binaryOperatorExpression.ReplaceWith(new RawTextExpression("({0} >>> {1})", operands).WithTypeInformation(type));
				return null;
			}
			binaryOperatorExpression.ReplaceWith(e => PreserveIntegerMathSemantics.ConversionTo(type, (Expression) e));
			return null;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);
			var type = _typeInference.TypeOf(unaryOperatorExpression.Expression);
			if (unaryOperatorExpression.Operator == UnaryOperatorType.BitNot && IsUnsigned(type) && !IsOperandOfUnsignedBitwiseOperator(unaryOperatorExpression))
				unaryOperatorExpression.ReplaceWith(e => PreserveIntegerMathSemantics.ConversionTo(type, (Expression) e));
			else if (unaryOperatorExpression.Operator == UnaryOperatorType.BitNot && type != null && type.MetadataType == MetadataType.Int64)
				unaryOperatorExpression.ReplaceWith(new UnaryOperatorExpression(UnaryOperatorType.Minus, unaryOperatorExpression.Expression.Detach()).Minus(1).WithTypeInformation(type));
			return null;
		}

		private static Expression HighWord(Expression expression)
		{
			return new TypeReferenceExpression(new PrimitiveType("Math")).Invoke("floor", new BinaryOperatorExpression(expression, BinaryOperatorType.Divide, new PrimitiveExpression(4294967296)));
		}

		/// <summary>
		/// The bits of a signed result are the same, and the enclosing operator converts the
		/// final result anyway: uint(a &amp; b | c), not uint(uint(a &amp; b) | c). Not so for
		/// "&gt;&gt;", whose signed form copies the top bit: it is always "&gt;&gt;&gt;".
		/// </summary>
		private bool IsOperandOfUnsignedBitwiseOperator(Expression expression)
		{
			var node = expression.Parent;
			while (node is ParenthesizedExpression) node = node.Parent;
			var parent = node as BinaryOperatorExpression;
			return parent != null && IsBitwise(parent.Operator) && IsUnsigned(_typeInference.TypeOf(parent) ?? _typeInference.TypeOf(parent.Left));
		}

		private static bool IsBitwise(BinaryOperatorType @operator)
		{
			return @operator == BinaryOperatorType.BitwiseAnd || @operator == BinaryOperatorType.BitwiseOr || @operator == BinaryOperatorType.ExclusiveOr
				|| @operator == BinaryOperatorType.ShiftLeft || @operator == BinaryOperatorType.ShiftRight;
		}

		private static bool IsUnsigned(TypeReference type)
		{
			return type != null && type.MetadataType == MetadataType.UInt32;
		}
	}
}
