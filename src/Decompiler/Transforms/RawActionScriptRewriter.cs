using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// The converted code reaches raw ActionScript through the static methods of a Flash corlib
	/// class named ActionScript (found by name, as FlashCorlib finds ASOperators), each taking the
	/// ActionScript text with {n} holes and the arguments for them:
	/// `ActionScript.Expression("{0}.length", s)` becomes a RawTextExpression printed `s.length`.
	/// Arguments passed as an explicit object[] are taken from its initializer.
	/// </summary>
	public class RawActionScriptRewriter : DepthFirstAstTransform
	{
		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			base.VisitInvocationExpression(invocationExpression, data);
			var method = invocationExpression.Annotation<MethodReference>();
			var text = invocationExpression.Arguments.FirstOrDefault() as PrimitiveExpression;
			if (method == null || method.DeclaringType.Name != "ActionScript" || method.HasThis || text == null || !(text.Value is string))
				return null;

			IEnumerable<Expression> arguments = invocationExpression.Arguments.Skip(1).ToList();
			var array = arguments.Count() == 1 ? arguments.Single() as ArrayCreateExpression : null;
			if (array != null && !array.Initializer.IsNull) arguments = array.Initializer.Elements.ToList();
			invocationExpression.ReplaceWith(new RawTextExpression((string) text.Value, arguments.DetachAll().ToList())
												 .WithOptionalAnnotation(invocationExpression.Annotation<TypeInformation>()));
			return null;
		}
	}
}
