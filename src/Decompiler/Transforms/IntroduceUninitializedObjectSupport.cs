/*
 * Adds a default-value method, through DefaultValueMethodBuilder, to each type that can be
 * instantiated without a constructor. These are value types, serializable types, and types matched
 * by two UnityEngineTypePredicates checks. Enums and abstract types are always excluded.
 */
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	internal class IntroduceUninitializedObjectSupport : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			if (!RequiresUninitializedObjectSupport(typeDeclaration))
			{
				return null;
			}

			IntroduceDefaultValueMethod(typeDeclaration);
			return null;
		}

		private static bool RequiresUninitializedObjectSupport(TypeDeclaration typeDeclaration)
		{
			var typeDefinition = typeDeclaration.Definition();
			// This exclusion comes before the other checks, so an abstract serializable class or
			// an enum, which is a value type, never gets the method.
			if (typeDefinition.IsEnum || typeDefinition.IsAbstract)
			{
				return false;
			}
			return typeDefinition.IsValueType || typeDefinition.IsSerializable || UnityEngineTypePredicates.IsTrackedReference(typeDeclaration) || UnityEngineTypePredicates.IsUnityEngineObject(typeDeclaration);
		}

		private static void IntroduceDefaultValueMethod(TypeDeclaration typeDeclaration)
		{
			var builder = new DefaultValueMethodBuilder(typeDeclaration);
			builder.IntroduceDefaultValueMethod();
		}
	}
}
