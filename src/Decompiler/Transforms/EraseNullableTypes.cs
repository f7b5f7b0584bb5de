/*
 * Replaces Nullable<T> types, and the members used on them, relying on TypeInference to tell which
 * expressions are nullable. Type nodes are visited before being erased, so nested type arguments
 * are handled first, and expressions are rewritten after their children. Member reads and method
 * calls share Rewrite. UnderlyingTypeOf is the single test for Nullable`1 and yields T. Whether T
 * is primitive then decides between casting back and only retyping.
 */
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Erases Nullable&lt;T&gt;, since an ActionScript reference holds null by itself: T? becomes
	/// T, or Object when T is a primitive, because ActionScript's int, uint, Number and Boolean
	/// cannot hold null. HasValue becomes "x != null", Value the value (cast back to a primitive
	/// T), GetValueOrDefault(d) "(x ?? d)", new T?(v) the value, new T?() and default(T?) null,
	/// and casts to T? go.
	/// </summary>
	public class EraseNullableTypes : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public EraseNullableTypes(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			return Erase(simpleType);
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			base.VisitComposedType(composedType, data);
			return Erase(composedType);
		}

		private static object Erase(AstType type)
		{
			// `int?` erases to Object, while a struct S? erases to S.
			var underlying = UnderlyingTypeOf(type.OptionalTypeReference());
			if (underlying != null) type.ReplaceWith(ActionScriptAstNodeBuilder.AstTypeFor(ErasedType(underlying)));
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReference, object data)
		{
			base.VisitMemberReferenceExpression(memberReference, data);
			// Methods and accessors called as methods are taken by VisitInvocationExpression.
			if (memberReference.Role != Roles.TargetExpression) Rewrite(memberReference, memberReference.MemberName, null);
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocation, object data)
		{
			base.VisitInvocationExpression(invocation, data);
			var method = invocation.Target as MemberReferenceExpression;
			// Dropping get_ lets a call such as x.get_Value() or x.get_HasValue() fall into the
			// same cases as the property forms.
			if (method != null) Rewrite(invocation, method.MemberName.Replace("get_", ""), method);
			return null;
		}

		private void Rewrite(Expression access, string member, MemberReferenceExpression method)
		{
			// For a call, the nullable value is the target of the called member access; for a
			// plain member read, the access itself is the member reference.
			var target = (method ?? (MemberReferenceExpression) access).Target;
			var underlying = UnderlyingTypeOf(_typeInference.TypeOf(target));
			// Members of non-nullable types, including ones with the same names, pass through.
			if (underlying == null) return;
			switch (member)
			{
				case "HasValue":
					access.ReplaceWith(target.Detach().NotEqual(new NullReferenceExpression()));
					break;
				case "Value":
					access.ReplaceWith(ValueOf(target.Detach(), underlying));
					break;
				case "GetValueOrDefault":
					var arguments = ((InvocationExpression) access).Arguments;
					// With no argument, the default value is built from T by DefaultValueBuilder.
					var defaultValue = arguments.Count == 1 ? arguments.FirstOrNullObject().Detach() : DefaultValueBuilder.DefaultValueFor(underlying);
					// The coalescing node is typed as T, so ValueOf and later type inference see a
					// non-nullable result.
					access.ReplaceWith(ValueOf(new BinaryOperatorExpression(target.Detach(), BinaryOperatorType.NullCoalescing, defaultValue).WithTypeInformation(underlying), underlying));
					break;
			}
		}

		/// <summary>
		/// The decompiler writes GetValueOrDefault(d) as "x ?? d": a primitive result is cast back.
		/// </summary>
		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binary, object data)
		{
			base.VisitBinaryOperatorExpression(binary, data);
			var underlying = UnderlyingTypeOf(_typeInference.TypeOf(binary.Left));
			// Only a coalescing whose left side is a nullable primitive and whose result is not
			// itself nullable is cast. When both sides of `a ?? b` are int?, it stays as written.
			if (binary.Operator == BinaryOperatorType.NullCoalescing && underlying != null && underlying.IsPrimitive && UnderlyingTypeOf(_typeInference.TypeOf(binary)) == null)
				binary.ReplaceWith(coalescing => ValueOf((Expression) coalescing, underlying));
			return null;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreation, object data)
		{
			// Read before the walk, which would erase the Type node to T or Object.
			var underlying = UnderlyingTypeOf(objectCreation.Type.OptionalTypeReference());
			base.VisitObjectCreateExpression(objectCreation, data);
			// `new int?(5)` becomes `5`, and the parameterless form becomes null.
			if (underlying != null)
				objectCreation.ReplaceWith(objectCreation.Arguments.Count == 1 ? objectCreation.Arguments.FirstOrNullObject().Detach() : new NullReferenceExpression());
			return null;
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			// Read before the walk for the same reason as in object creation.
			var underlying = UnderlyingTypeOf(castExpression.Type.OptionalTypeReference());
			base.VisitCastExpression(castExpression, data);
			if (underlying != null) castExpression.ReplaceWith(castExpression.Expression.Detach());
			return null;
		}

		public override object VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression, object data)
		{
			if (UnderlyingTypeOf(defaultValueExpression.Type.OptionalTypeReference()) != null)
				defaultValueExpression.ReplaceWith(new NullReferenceExpression());
			return null;
		}

		private static Expression ValueOf(Expression nullable, TypeReference underlying)
		{
			// A primitive T needs the cast, because the erased value is typed Object.
			if (underlying.IsPrimitive) return nullable.CastTo(underlying);
			// Otherwise only the TypeInformation changes to T, and the old annotation is removed
			// first so the nullable type no longer shows.
			nullable.RemoveAnnotations<ICSharpCode.Decompiler.Ast.TypeInformation>();
			return nullable.WithTypeInformation(underlying);
		}

		private static TypeReference ErasedType(TypeReference underlying)
		{
			// Primitives map to the module's Object so the value can still hold null.
			return underlying.IsPrimitive ? underlying.Module.TypeSystem.Object : underlying;
		}

		private static TypeReference UnderlyingTypeOf(TypeReference type)
		{
			var instance = type as GenericInstanceType;
			// Only a generic instance of System.Nullable`1 counts; anything else, including null,
			// gives null.
			return instance != null && instance.ElementType.FullName == "System.Nullable`1" ? instance.GenericArguments[0] : null;
		}
	}
}
