using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no "??": "a ?? b" becomes "a != null ? a : b". An "a" that is not a plain
	/// variable, literal or field read is evaluated once, into a temporary declared at the top of
	/// the function: "($0 = a) != null ? $0 : b".
	/// </summary>
	public class EraseNullCoalescingOperators : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public EraseNullCoalescingOperators(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);
			if (binaryOperatorExpression.Operator != BinaryOperatorType.NullCoalescing) return null;

			var type = _typeInference.TypeOf(binaryOperatorExpression.Left);
			Expression test;
			var value = EvaluatedOnce(binaryOperatorExpression, binaryOperatorExpression.Left.Detach(), type != null ? ActionScriptAstNodeBuilder.AstTypeFor(type) : new PrimitiveType("Object"), out test);
			var conditional = test.NotEqual(new NullReferenceExpression()).Conditional(value, binaryOperatorExpression.Right.Detach());
			binaryOperatorExpression.ReplaceWith(conditional.WithAnnotations(binaryOperatorExpression));
			return null;
		}

		/// <summary>
		/// The expression to read a second time; first reads it once, into a temporary of the given
		/// type declared at the top of the function where "expression" is no plain variable,
		/// literal or field read: first is ($0 = expression) and the result $0.
		/// </summary>
		internal static Expression EvaluatedOnce(AstNode place, Expression expression, AstType tempType, out Expression first)
		{
			first = expression;
			var body = FunctionBodyOf(place);
			var entity = place.EnclosingOrDefault<EntityDeclaration>();
			if (IsEvaluatedOnceAnyway(expression) || body == null || entity == null) return expression.Clone();
			var temp = entity.UniqueName();
			body.InsertFirst(new VariableDeclarationStatement(tempType, temp));
			first = new ParenthesizedExpression(temp.ToIdentifier().Assign(expression));
			return temp.ToIdentifier();
		}

		/// <summary>
		/// Variables, literals and field reads: evaluating them twice reads the same value.
		/// </summary>
		internal static bool IsEvaluatedOnceAnyway(Expression expression)
		{
			var member = expression as MemberReferenceExpression;
			if (member != null) return IsEvaluatedOnceAnyway(member.Target);
			return expression is IdentifierExpression || expression is ThisReferenceExpression || expression is BaseReferenceExpression
				|| expression is PrimitiveExpression || expression is TypeReferenceExpression;
		}

		private static BlockStatement FunctionBodyOf(AstNode node)
		{
			var function = UniquifyLocalVariables.FunctionOf(node);
			// A lambda's temporary goes in its block, or in the enclosing function's where it has none.
			if (function is LambdaExpression) return ((LambdaExpression) function).Body as BlockStatement ?? FunctionBodyOf(function);
			var body = function == null ? null : function.GetChildByRole(Roles.Body);
			return body == null || body.IsNull ? null : body;
		}
	}
}
