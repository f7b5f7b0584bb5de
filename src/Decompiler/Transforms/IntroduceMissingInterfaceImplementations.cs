/*
 * Adds a forwarding method to each non-interface type for every declaration and implementation
 * pair that MissingMethodDelegationsAnalysis reports for its Cecil definition. Each generated
 * method takes the interface method's name and return type and the implementing method's
 * parameters. Its body forwards to the implementation through this or base, as a property read, a
 * property write or a plain call. The method carries an OriginalMethod annotation naming the
 * interface method.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class IntroduceMissingInterfaceImplementations : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			TypeDefinition type = typeDeclaration.Definition();

			if (type.BaseType == null) return null; // Interface

			foreach (var pair in MissingMethodDelegationsOn(type))
				typeDeclaration.Members.Add(DelegatingMethodFor(pair.Declaration, pair.Implementation, type));

			return null;
		}

		static IEnumerable<MissingMethodDelegationsAnalysis.DeclarationImplementationPair> MissingMethodDelegationsOn(TypeDefinition typeDefinition)
		{
			return MissingMethodDelegationsAnalysis.For(typeDefinition);
		}

		static MethodDeclaration DelegatingMethodFor(MethodDefinition interfaceMethod, MethodDefinition implementingMethod, TypeDefinition typeDefinition)
		{
			var delegation = DelegationOf(implementingMethod, typeDefinition);

			var methodDeclaration = new MethodDeclaration
				{
					Name = interfaceMethod.Name,
					ReturnType = AstTypeFor(interfaceMethod.ReturnType),
					Body = new BlockStatement { 
						interfaceMethod.HasNonVoidReturnType() ? delegation.Return() : delegation.ToStatement() 
					}
				}
				.WithAnnotation(new OriginalMethod(interfaceMethod));
			// Parameters are copied from the implementing method so that their names match the
			// references DelegationOf builds from those same parameters.
			foreach (var parameterDefinition in implementingMethod.Parameters)
				methodDeclaration.Parameters.Add(new ParameterDeclaration(AstTypeFor(parameterDefinition.ParameterType), parameterDefinition.Name));

			return methodDeclaration;
		}

		static Expression DelegationOf(MethodDefinition implementingMethod, TypeDefinition typeDefinition)
		{
			Expression instance = InstanceExpressionFor(implementingMethod, typeDefinition);

			if (implementingMethod.IsSimpleGetter())
				return PropertyReferenceExpressionFor(implementingMethod, instance);
			if (implementingMethod.IsSimpleSetter())
				return PropertyReferenceExpressionFor(implementingMethod, instance)
					.Assign(implementingMethod.Parameters.Single().Reference());
			return instance.Invoke(implementingMethod.Name, implementingMethod.Parameters.Select(p => p.Reference()))
				.WithAnnotation(implementingMethod);
		}

		static Expression InstanceExpressionFor(MethodDefinition implementingMethod, TypeDefinition typeDefinition)
		{
			Expression instance;
			// The implementation is reached through this when the type itself declares it, and
			// through base when it is inherited.
			if (implementingMethod.DeclaringType == typeDefinition)
				instance = new ThisReferenceExpression();
			else
				instance = new BaseReferenceExpression();
			return instance;
		}

		static MemberReferenceExpression PropertyReferenceExpressionFor(MethodDefinition propertyAccessor, Expression instanceExpression)
		{
			// The member name is the accessor's own name; both the accessor and its property are
			// attached as annotations.
			return instanceExpression.Member(propertyAccessor.Name)
				.WithAnnotation(propertyAccessor)
				.WithAnnotation(PropertyDefinitionFor(propertyAccessor));
		}

		static PropertyDefinition PropertyDefinitionFor(MethodDefinition accessor)
		{
			// Single throws unless exactly one property on the declaring type owns this accessor
			// as its getter or setter.
			return accessor.DeclaringType.Properties.Single(p => p.GetMethod == accessor || p.SetMethod == accessor);
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}
	}
}
