using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Marks method and constructor declarations, calls, object creations and the member
	/// references or identifiers that name a method (call targets, property accessor references)
	/// with OriginalMethod: the method that first declared the slot, which AnnotatePropertyDispatcher
	/// WithMethodSemantic, FixOverrideModifiers and MangleMethodNames go by. An override stands for
	/// the base class method it overrides, an implicit interface implementation for the interface
	/// method, anything else for itself; so a method, its overrides and every call of them get the
	/// same ActionScript name.
	/// </summary>
	public class AnnotateOriginalMethodReferences : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			Annotate(methodDeclaration, methodDeclaration.Annotation<MethodDefinition>());
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			Annotate(constructorDeclaration, constructorDeclaration.Annotation<MethodDefinition>());
			return base.VisitConstructorDeclaration(constructorDeclaration, data);
		}

		public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			var method = ResolvedMethodOf(invocationExpression);
			if (method != null)
			{
				Annotate(invocationExpression, method);
				var member = invocationExpression.Target as MemberReferenceExpression;
				var identifier = invocationExpression.Target as IdentifierExpression;
				if (member != null && member.MemberName == method.Name || identifier != null && identifier.Identifier == method.Name)
					Annotate(invocationExpression.Target, method);
			}
			return base.VisitInvocationExpression(invocationExpression, data);
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			Annotate(objectCreateExpression, ResolvedMethodOf(objectCreateExpression));
			return base.VisitObjectCreateExpression(objectCreateExpression, data);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			Annotate(memberReferenceExpression, ResolvedMethodOf(memberReferenceExpression));
			return base.VisitMemberReferenceExpression(memberReferenceExpression, data);
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			Annotate(identifierExpression, ResolvedMethodOf(identifierExpression));
			return base.VisitIdentifierExpression(identifierExpression, data);
		}

		static void Annotate(AstNode node, MethodDefinition method)
		{
			if (method != null && node.Annotation<OriginalMethod>() == null)
				node.AddAnnotation(new OriginalMethod(OriginalOf(method)));
		}

		static MethodDefinition ResolvedMethodOf(AstNode node)
		{
			var method = node.Annotation<MethodReference>();
			if (method == null || method.IsFake()) return null;
			return method as MethodDefinition ?? Safely(method.Resolve);
		}

		/// <summary>
		/// The base class method that the method overrides, followed to its root, else the interface
		/// method that it implicitly implements, else the method itself.
		/// </summary>
		internal static MethodDefinition OriginalOf(MethodDefinition method)
		{
			if (method.IsStatic || method.IsConstructor || !method.IsVirtual) return method;
			if (!method.IsNewSlot)
			{
				var overridden = BaseClassesOf(method.DeclaringType)
					.SelectMany(b => b.Item2.Methods.Where(m => m.IsVirtual && HasSignatureOf(m, b.Item1, method)))
					.FirstOrDefault();
				if (overridden != null) return OriginalOf(overridden);
			}
			if (method.HasOverrides) return method;
			var implemented = (from i in method.DeclaringType.Interfaces
							   let definition = Safely(i.Resolve)
							   where definition != null
							   from m in definition.Methods
							   where HasSignatureOf(m, i, method)
							   select m).FirstOrDefault();
			return implemented ?? method;
		}

		/// <summary>
		/// The base classes of a type, nearest first, each as referenced (with its generic arguments
		/// bound) and as resolved; the walk stops at a base that does not resolve.
		/// </summary>
		internal static IEnumerable<Tuple<TypeReference, TypeDefinition>> BaseClassesOf(TypeDefinition type)
		{
			for (var reference = type.BaseType; reference != null; )
			{
				var definition = Safely(reference.Resolve);
				if (definition == null) yield break;
				yield return Tuple.Create(reference, definition);
				reference = definition.BaseType == null ? null : definition.BaseType.Bind(reference);
			}
		}

		static bool HasSignatureOf(MethodDefinition candidate, TypeReference candidateType, MethodDefinition method)
		{
			return candidate.Name == method.Name && candidate.Parameters.Count == method.Parameters.Count
				   && candidate.GenericParameters.Count == method.GenericParameters.Count
				   && candidate.Parameters.Select((p, i) => p.ParameterType.Bind(candidateType).FullName == method.Parameters[i].ParameterType.FullName).All(same => same);
		}

		internal static T Safely<T>(Func<T> resolve) where T : class
		{
			try
			{
				return resolve();
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
