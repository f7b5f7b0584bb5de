/*
 * Removes delegate machinery from the tree in one depth-first pass. TypeInference is used only
 * where the delegate type is not written in the syntax, namely the operands of + and -. Type nodes
 * are swapped for Function. Creation, cast and invocation nodes are rewritten after their
 * children, so nested delegate uses are already erased.
 */
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Erases delegates, as ActionScript functions are values already: delegate declarations go,
	/// delegate types become Function, new D(obj.M) becomes obj.M (a method closure, which
	/// ActionScript binds to obj), d.Invoke(args) becomes d(args), casts to delegate types go
	/// (except on anonymous methods), and Delegate.Combine/Remove, with the + and - that stand for
	/// them, become calls of the runtime's System.CLIDelegate.Combine/Remove.
	/// </summary>
	public class EraseDelegates : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public EraseDelegates(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration, object data)
		{
			delegateDeclaration.Remove();
			return null;
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			// A non-null result from EraseDelegateType means the type was replaced, and the base
			// visit of its children is skipped.
			return EraseDelegateType(simpleType) ?? base.VisitSimpleType(simpleType, data);
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			return EraseDelegateType(memberType) ?? base.VisitMemberType(memberType, data);
		}

		private static object EraseDelegateType(AstType type)
		{
			if (!type.IsCallable()) return null;
			type.ReplaceWith(new PrimitiveType("Function"));
			return type;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreation, object data)
		{
			// This is checked before the walk, because visiting the children replaces the delegate
			// type node with Function and the check would then fail.
			var isDelegateCreation = objectCreation.Type.IsDelegate();
			base.VisitObjectCreateExpression(objectCreation, data);
			// Only the first argument, the method, takes the creation's place.
			if (isDelegateCreation) objectCreation.ReplaceWith(objectCreation.Arguments.FirstOrNullObject().Detach());
			return null;
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			// Also decided before the walk, which erases the cast's type; casts on anonymous
			// methods are kept.
			var isDelegateCast = castExpression.Type.IsCallable() && !(castExpression.Expression is AnonymousMethodExpression);
			base.VisitCastExpression(castExpression, data);
			if (isDelegateCast) castExpression.ReplaceWith(castExpression.Expression.Detach());
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocation, object data)
		{
			base.VisitInvocationExpression(invocation, data);
			var method = invocation.Annotation<MethodReference>();
			var target = invocation.Target as MemberReferenceExpression;
			// Only calls written as a member access with an annotated method are considered.
			if (method == null || target == null) return null;
			// For `d.Invoke(x)` the member access is dropped, so the target itself is called:
			// `d(x)`.
			if (target.MemberName == "Invoke" && method.DeclaringType.IsDelegate())
				target.ReplaceWith(target.Target.Detach());
			else if ((method.Name == "Combine" || method.Name == "Remove") && method.DeclaringType.FullName == "System.Delegate" && invocation.Arguments.Count == 2)
				target.ReplaceWith(RuntimeDelegate().Member(method.Name));
			return null;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binary, object data)
		{
			base.VisitBinaryOperatorExpression(binary, data);
			// + maps to Combine and - to Remove; any other operator is left alone.
			var operation = binary.Operator == BinaryOperatorType.Add ? "Combine" : binary.Operator == BinaryOperatorType.Subtract ? "Remove" : null;
			// The left operand's inferred type decides. With a delegate-typed a, `a + b` becomes
			// `CLIDelegate.Combine(a, b)`.
			var type = _typeInference.TypeOf(binary.Left);
			if (operation != null && type != null && type.IsCallable())
				binary.ReplaceWith(RuntimeDelegate().Invoke(operation, binary.Left.Detach(), binary.Right.Detach()));
			return null;
		}

		private static AstType RuntimeDelegate()
		{
			// The runtime type System.CLIDelegate, used as the static target of Combine and
			// Remove.
			return ActionScriptAstNodeBuilder.AstTypeFor("System", "CLIDelegate", false);
		}
	}
}
