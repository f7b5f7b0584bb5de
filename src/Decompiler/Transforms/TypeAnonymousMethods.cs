using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Types every anonymous method from its delegate type: untyped parameters get the delegate's
	/// parameter types, a method written without parameter list gets one parameter per delegate
	/// parameter (ActionScript rejects calls with extra arguments), and the delegate's return type is
	/// added as the method's Roles.Type child, printed as `function (x: int): int`. The delegate type
	/// comes from where the method stands (cast, delegate creation, declaration, assignment, return,
	/// argument of a call) or else from TypeInference.
	/// </summary>
	public class TypeAnonymousMethods : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public TypeAnonymousMethods(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethod, object data)
		{
			var delegateType = DelegateTypeOf(anonymousMethod, _typeInference);
			var invoke = InvokeMethodOf(delegateType);
			if (invoke != null)
			{
				if (!anonymousMethod.HasParameterList && anonymousMethod.Parameters.Count == 0)
				{
					var declaration = anonymousMethod.EnclosingOrDefault<EntityDeclaration>();
					foreach (var parameter in invoke.Parameters)
						anonymousMethod.Parameters.Add(new ParameterDeclaration(AstType.Null, declaration != null ? declaration.UniqueName() : parameter.Name));
				}
				anonymousMethod.HasParameterList = true;
				foreach (var pair in anonymousMethod.Parameters.Zip(invoke.Parameters, (declaration, definition) => new { declaration, definition }))
					if (pair.declaration.Type.IsNull)
						pair.declaration.Type = ActionScriptAstNodeBuilder.AstTypeFor(pair.definition.ParameterType.Bind(delegateType));
				if (anonymousMethod.GetChildByRole(Roles.Type).IsNull)
					anonymousMethod.AddChild(ActionScriptAstNodeBuilder.AstTypeFor(invoke.ReturnType.Bind(delegateType)), Roles.Type);
			}
			return base.VisitAnonymousMethodExpression(anonymousMethod, data);
		}

		internal static MethodDefinition InvokeMethodOf(TypeReference delegateType)
		{
			return delegateType == null ? null : delegateType.CheckedResolve().Methods.FirstOrDefault(m => m.Name == "Invoke");
		}

		/// <summary>
		/// The delegate type that a lambda or anonymous method is converted to, null when unknown.
		/// </summary>
		internal static TypeReference DelegateTypeOf(Expression function, TypeInference typeInference)
		{
			AstNode node = function;
			while (node.Parent is ParenthesizedExpression) node = node.Parent;
			var parent = node.Parent;
			TypeReference type = null;
			if (parent is CastExpression || parent is ObjectCreateExpression && ((ObjectCreateExpression) parent).Type.IsDelegate())
				type = parent.GetChildByRole(Roles.Type).OptionalTypeReference();
			else if (parent is VariableInitializer)
				type = parent.Parent.GetChildByRole(Roles.Type).OptionalTypeReference();
			else if (parent is AssignmentExpression)
				type = typeInference.TypeOf(((AssignmentExpression) parent).Left);
			else if (parent is ReturnStatement)
				type = ReturnTypeOfFunctionAround(parent, typeInference);
			else if (parent is InvocationExpression || parent is ObjectCreateExpression)
				type = ParameterTypeFor(node, parent);
			if (type == null || !type.IsDelegate())
				type = typeInference.TypeOf(function);
			return type != null && type.IsDelegate() ? type : null;
		}

		static TypeReference ReturnTypeOfFunctionAround(AstNode statement, TypeInference typeInference)
		{
			var function = statement.Ancestors.First(a => a is AnonymousMethodExpression || a is LambdaExpression || a is EntityDeclaration);
			if (function is EntityDeclaration)
				return (function is Accessor ? (EntityDeclaration) function.Parent : (EntityDeclaration) function).ReturnType.OptionalTypeReference();
			var returnType = function.GetChildByRole(Roles.Type).OptionalTypeReference();
			if (returnType != null) return returnType;
			var outer = DelegateTypeOf((Expression) function, typeInference);
			return outer == null ? null : InvokeMethodOf(outer).ReturnType.Bind(outer);
		}

		/// <summary>
		/// The type of the parameter that receives the argument; an extension method called on its
		/// first argument has one parameter more than the call has arguments.
		/// </summary>
		static TypeReference ParameterTypeFor(AstNode argument, AstNode call)
		{
			var method = call.Annotation<MethodReference>();
			if (method == null) return null;
			var arguments = call.Children.Where(c => c.Role == Roles.Argument).ToList();
			var index = arguments.IndexOf(argument) + method.Parameters.Count - arguments.Count;
			return index < 0 || index >= method.Parameters.Count ? null : method.Parameters[index].ParameterType.Bind(method.DeclaringType, method);
		}
	}
}
