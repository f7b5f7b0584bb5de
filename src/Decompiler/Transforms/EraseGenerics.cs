using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Erases generics, which ActionScript lacks. Generic types and methods lose their type
	/// parameters and constraints and take NameErasure's "$N" names, in declarations and
	/// references alike; type arguments go; a reference to a type parameter becomes its constraint,
	/// or Object. A value that a generic member declares as a type parameter (T Get(), a T field)
	/// is cast to the concrete type of its use, since ActionScript does not narrow Object
	/// implicitly.
	/// </summary>
	public class EraseGenerics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public EraseGenerics(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			typeDeclaration.Constraints.Clear();
			base.VisitTypeDeclaration(typeDeclaration, data);
			var definition = typeDeclaration.Definition();
			if (definition != null) typeDeclaration.Name = NameErasure.ErasedGenericNameFor(definition, typeDeclaration.Name);
			typeDeclaration.TypeParameters.Clear();
			return null;
		}

		/// <summary>
		/// An override or implementation of a method declared with T (G&lt;int&gt;.Get(int)) takes the
		/// erased signature of the method it stands for, as ActionScript wants them alike; its body
		/// casts such a parameter back to the type that it uses.
		/// </summary>
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			methodDeclaration.Constraints.Clear();
			var definition = methodDeclaration.Definition();
			var original = OriginalMethod.For(methodDeclaration);
			var parameters = methodDeclaration.Parameters.ToList();
			for (var i = 0; original != null && original != definition && i < parameters.Count; i++)
			{
				var type = original.Parameters[i].ParameterType;
				if (ErasedType(type) == type) continue;
				parameters[i].Type = ActionScriptAstNodeBuilder.AstTypeFor(type);
				foreach (var use in methodDeclaration.Body.Descendants.OfType<IdentifierExpression>().Where(u => u.Identifier == parameters[i].Name && u.Annotation<ILVariable>() != null).ToList())
					CastErasedValue(use, true);
			}
			if (original != null && original != definition && ErasedType(original.ReturnType) != original.ReturnType)
				methodDeclaration.ReturnType = ActionScriptAstNodeBuilder.AstTypeFor(original.ReturnType);
			base.VisitMethodDeclaration(methodDeclaration, data);
			if (definition != null) methodDeclaration.Name = NameErasure.ErasedGenericNameFor(definition, methodDeclaration.Name);
			methodDeclaration.TypeParameters.Clear();
			return null;
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			if (!EraseTypeParameter(simpleType)) simpleType.Identifier = ErasedName(simpleType, simpleType.Identifier, simpleType.TypeArguments);
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			base.VisitMemberType(memberType, data);
			memberType.MemberName = ErasedName(memberType, memberType.MemberName, memberType.TypeArguments);
			return null;
		}

		private static string ErasedName(AstType type, string name, AstNodeCollection<AstType> typeArguments)
		{
			typeArguments.Clear();
			var reference = type.OptionalTypeReference();
			return reference == null || reference.IsGenericParameter ? name : NameErasure.ErasedGenericNameFor(reference.GetElementType(), name);
		}

		/// <summary>
		/// T becomes its first constraint other than ValueType, else Object.
		/// </summary>
		private bool EraseTypeParameter(AstType type)
		{
			var parameter = type.Annotation<GenericParameter>();
			if (parameter == null) return false;
			var erased = ActionScriptAstNodeBuilder.AstTypeFor(ErasureOf(parameter));
			// The constraint's type arguments go before it is visited, as they may name T again.
			foreach (var argument in erased.Children.Where(c => c.Role == Roles.TypeArgument).ToList())
			{
				argument.Remove();
			}
			type.ReplaceWith(erased);
			erased.AcceptVisitor(this, null);
			return true;
		}

		private static TypeReference ErasureOf(GenericParameter parameter)
		{
			return parameter.Constraints.FirstOrDefault(c => c.FullName != "System.ValueType") ?? parameter.Module.TypeSystem.Object;
		}

		/// <summary>
		/// Last, the types inferred for expressions (T, T[]) are erased too, so that the transforms
		/// after this one do not bring T back.
		/// </summary>
		public override object VisitSyntaxTree(SyntaxTree syntaxTree, object data)
		{
			base.VisitSyntaxTree(syntaxTree, data);
			foreach (var expression in syntaxTree.Descendants<Expression>())
			{
				var type = _typeInference.TypeOf(expression);
				var erased = type == null ? null : ErasedType(type);
				if (erased == type) continue;
				expression.RemoveAnnotations<TypeInformation>();
				expression.AddAnnotation(new TypeInformation(erased));
			}
			return null;
		}

		private static TypeReference ErasedType(TypeReference type)
		{
			var array = type as ArrayType;
			var element = array == null ? null : ErasedType(array.ElementType);
			if (element != null && element != array.ElementType) return new ArrayType(element, array.Rank);
			return type.IsGenericParameter ? ErasedType(ErasureOf((GenericParameter) type)) : type;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifier, object data)
		{
			base.VisitIdentifierExpression(identifier, data);
			identifier.Identifier = ErasedMethodName(identifier, identifier.Identifier, identifier.TypeArguments);
			CastErasedValue(identifier);
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReference, object data)
		{
			base.VisitMemberReferenceExpression(memberReference, data);
			memberReference.MemberName = ErasedMethodName(memberReference, memberReference.MemberName, memberReference.TypeArguments);
			CastErasedValue(memberReference);
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocation, object data)
		{
			base.VisitInvocationExpression(invocation, data);
			CastErasedValue(invocation);
			return null;
		}

		/// <summary>
		/// A generic method named in a call or as a method group: Map&lt;int&gt; becomes Map$1,
		/// also where the decompiler left the type arguments implicit.
		/// </summary>
		private static string ErasedMethodName(Expression reference, string name, AstNodeCollection<AstType> typeArguments)
		{
			typeArguments.Clear();
			var method = reference.Annotation<MethodReference>() ?? (reference.Role == Roles.TargetExpression && reference.Parent is InvocationExpression ? reference.Parent.Annotation<MethodReference>() : null);
			if (method == null) return name;
			var arity = method.IsGenericInstance ? ((GenericInstanceMethod) method).GenericArguments.Count : method.GenericParameters.Count;
			return arity == 0 || name.EndsWith("$" + arity) ? name : name + "$" + arity;
		}

		private void CastErasedValue(Expression value, bool retyped = false)
		{
			if (value.Role == Roles.TargetExpression && !(retyped && value.Parent is MemberReferenceExpression) || value.Parent is ExpressionStatement || value.Parent is CastExpression || value.IsBeingAssignedTo()) return;
			if (!retyped && !IsDeclaredAsTypeParameter(value.Annotation<MemberReference>())) return;
			var type = _typeInference.TypeOf(value);
			if (type == null || type.IsGenericParameter || Corlib.IsSystemObject(type)) return;
			value.ReplaceWith(erased => ((Expression) erased).CastTo(type));
		}

		private static bool IsDeclaredAsTypeParameter(MemberReference member)
		{
			var method = member as MethodReference;
			if (method != null)
			{
				var definition = method.Resolve();
				return definition != null && AnnotateOriginalMethodReferences.OriginalOf(definition).ReturnType.IsGenericParameter;
			}
			var field = member as FieldReference;
			if (field != null)
			{
				var definition = field.Resolve();
				return definition != null && definition.FieldType.IsGenericParameter;
			}
			var property = member as PropertyDefinition;
			return property != null && property.GetMethod != null && AnnotateOriginalMethodReferences.OriginalOf(property.GetMethod).ReturnType.IsGenericParameter;
		}
	}
}
