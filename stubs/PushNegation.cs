// Stand-in for the old decompiler API's PushNegation transform: pushes logical negation into
// comparisons and through && and ||, and drops double negation.
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
	/// <summary>
	/// Rewrites !(a == b) as a != b (and each comparison as its opposite), !(a &amp;&amp; b) as
	/// !a || !b and !(a || b) as !a &amp;&amp; !b, and !!a as a. Ordering comparisons are only
	/// flipped when both operands are known not to be floating point, where NaN makes !(a &lt; b)
	/// differ from a &gt;= b.
	/// </summary>
	public class PushNegation : DepthFirstAstVisitor<object, object>, IAstTransform
	{
		static readonly Dictionary<BinaryOperatorType, BinaryOperatorType> Opposites = new Dictionary<BinaryOperatorType, BinaryOperatorType> {
			{ BinaryOperatorType.Equality, BinaryOperatorType.InEquality }, { BinaryOperatorType.InEquality, BinaryOperatorType.Equality },
			{ BinaryOperatorType.LessThan, BinaryOperatorType.GreaterThanOrEqual }, { BinaryOperatorType.GreaterThanOrEqual, BinaryOperatorType.LessThan },
			{ BinaryOperatorType.GreaterThan, BinaryOperatorType.LessThanOrEqual }, { BinaryOperatorType.LessThanOrEqual, BinaryOperatorType.GreaterThan },
			{ BinaryOperatorType.ConditionalAnd, BinaryOperatorType.ConditionalOr }, { BinaryOperatorType.ConditionalOr, BinaryOperatorType.ConditionalAnd } };

		public void Run(AstNode compilationUnit)
		{
			compilationUnit.AcceptVisitor(this, null);
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unary, object data)
		{
			var pushed = unary.Operator == UnaryOperatorType.Not ? Negated(unary.Expression, unary.Annotation<TypeInformation>()) : null;
			if (pushed == null) return base.VisitUnaryOperatorExpression(unary, data);
			unary.ReplaceWith(pushed);
			return pushed.AcceptVisitor(this, data);
		}

		/// <summary>The operand with the negation pushed into it, detached; null when it keeps its "!".</summary>
		static Expression Negated(Expression operand, TypeInformation boolean)
		{
			while (operand is ParenthesizedExpression parenthesized) operand = parenthesized.Expression;
			if (operand is UnaryOperatorExpression inner && inner.Operator == UnaryOperatorType.Not) return Detached(inner.Expression);
			if (!(operand is BinaryOperatorExpression binary) || !Opposites.TryGetValue(binary.Operator, out var opposite)) return null;
			var logical = binary.Operator == BinaryOperatorType.ConditionalAnd || binary.Operator == BinaryOperatorType.ConditionalOr;
			var ordering = !logical && binary.Operator != BinaryOperatorType.Equality && binary.Operator != BinaryOperatorType.InEquality;
			if (ordering && !(IsKnownNotFloatingPoint(binary.Left) && IsKnownNotFloatingPoint(binary.Right))) return null;
			binary.Operator = opposite;
			if (logical)
			{
				binary.Left = Not(Detached(binary.Left), boolean);
				binary.Right = Not(Detached(binary.Right), boolean);
			}
			return Detached(binary);
		}

		static bool IsKnownNotFloatingPoint(Expression expression)
		{
			var type = expression.Annotation<TypeInformation>()?.InferredType;
			return type != null && type.MetadataType != MetadataType.Single && type.MetadataType != MetadataType.Double;
		}

		static Expression Not(Expression operand, TypeInformation boolean)
		{
			var not = new UnaryOperatorExpression(UnaryOperatorType.Not, operand);
			if (boolean != null) not.AddAnnotation(boolean);
			return not;
		}

		static Expression Detached(Expression expression)
		{
			expression.Remove();
			return expression;
		}
	}
}
