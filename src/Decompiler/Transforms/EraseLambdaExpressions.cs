using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Turns lambdas into anonymous methods, which ActionScript writes as function expressions:
	/// `x => x * 2` becomes `delegate (x) { return x * 2; }`. An expression body becomes a return
	/// statement, or an expression statement when the delegate returns void. Inside an ActionScript
	/// function expression `this` is not the instance, so in every anonymous method `this` becomes
	/// `$this`, a local that the enclosing member declares first: `var $this: T = this;`.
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
			CaptureThis(anonymousMethod);
			return null;
		}

		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethod, object data)
		{
			base.VisitAnonymousMethodExpression(anonymousMethod, data);
			CaptureThis(anonymousMethod);
			return null;
		}

		static void CaptureThis(AnonymousMethodExpression anonymousMethod)
		{
			const string name = "$this";
			var references = anonymousMethod.Body.Descendants.OfType<ThisReferenceExpression>().ToList();
			var member = anonymousMethod.EnclosingOrDefault<EntityDeclaration>();
			var body = member == null ? null : member.GetChildByRole(Roles.Body);
			if (references.Count == 0 || body == null || body.IsNull) return;
			foreach (var reference in references)
				reference.ReplaceWith(name.ToIdentifier().WithAnnotations(reference));
			if (!body.Statements.OfType<VariableDeclarationStatement>().Any(v => v.Variables.Any(i => i.Name == name)))
				body.Statements.InsertAfter(null, new VariableDeclarationStatement(member.EnclosingType().Reference(), name, new ThisReferenceExpression()));
		}

		/// <summary>
		/// Without a known delegate type, only assignments and increments are taken as statements.
		/// </summary>
		bool ReturnsValue(LambdaExpression lambda, Expression body)
		{
			var invoke = TypeAnonymousMethods.InvokeMethodOf(TypeAnonymousMethods.DelegateTypeOf(lambda, _typeInference));
			if (invoke != null) return invoke.ReturnType.MetadataType != MetadataType.Void;
			return !(body is AssignmentExpression || body.IsIncrementOrDecrement());
		}
	}
}
