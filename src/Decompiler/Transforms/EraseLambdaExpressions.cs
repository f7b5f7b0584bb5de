using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Turns lambdas into anonymous methods, which ActionScript writes as function expressions:
	/// `x => x * 2` becomes `delegate (x) { return x * 2; }`. An expression body becomes a return
	/// statement, or an expression statement when the delegate returns void.
	/// </summary>
	public class EraseLambdaExpressions : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public EraseLambdaExpressions(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitLambdaExpression(LambdaExpression lambda, object data)
		{
			base.VisitLambdaExpression(lambda, data);
			var body = lambda.Body as BlockStatement;
			if (body == null)
			{
				var expression = (Expression) lambda.Body;
				var statement = ReturnsValue(lambda, expression) ? expression.Detach().Return() : expression.Detach().ToStatement();
				body = new BlockStatement { statement };
			}
			var anonymousMethod = new AnonymousMethodExpression(body.Detach(), lambda.Parameters.DetachAll().ToArray()) { HasParameterList = true };
			lambda.ReplaceWith(anonymousMethod.WithAnnotations(lambda));
			return null;
		}

		/// <summary>
		/// Without a known delegate type, only assignments and increments are taken as statements.
		/// </summary>
		bool ReturnsValue(LambdaExpression lambda, Expression body)
		{
			var invoke = TypeAnonymousMethods.InvokeMethodOf(TypeAnonymousMethods.DelegateTypeOf(lambda, _typeInference));
			if (invoke != null) return invoke.ReturnType.MetadataType != MetadataType.Void;
			var unary = body as UnaryOperatorExpression;
			return !(body is AssignmentExpression || unary != null && new[] { UnaryOperatorType.Increment, UnaryOperatorType.Decrement, UnaryOperatorType.PostIncrement, UnaryOperatorType.PostDecrement }.Contains(unary.Operator));
		}
	}
}
