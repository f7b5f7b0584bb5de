/*
 * Removes the extern modifier from extern constructors and methods and gives each a generated body
 * in its place; non-extern declarations are left unchanged. Constructors get an unsupported-method
 * body and a logged warning, while methods get a body built by ExternMethodBodyBuilder with the
 * shared primitive type builder.
 */
using cil2as.Configuration;
using cil2as.Decompiler.Services;
using cil2as.Decompiler.Transforms.Marshalling;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;

namespace cil2as.Decompiler.Transforms
{
	class ImplementExternMethods : DepthFirstAstTransform
	{
		readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		readonly Logger _logger;

		public ImplementExternMethods(PrimitiveTypeBuilder primitiveTypeBuilder, Logger logger)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
			_logger = logger;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			if (!constructorDeclaration.IsExtern()) return null;
			// The modifier is dropped before a body is attached, since an extern member cannot
			// also have a body.
			RemoveExternModifierFrom(constructorDeclaration);

			constructorDeclaration.Body = ExternMethodBodyBuilder.UnsupportedMethodBody();
			// The warning names the constructor through its attached Cecil MethodDefinition
			// annotation.
			_logger.Warning(constructorDeclaration, "Extern constructor won't be invoked: {0}", constructorDeclaration.Annotation<Mono.Cecil.MethodDefinition>());

			return null;
		}

		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			if (!methodDeclaration.IsExtern()) return null;
			RemoveExternModifierFrom(methodDeclaration);

			methodDeclaration.Body = ExternMethodBodyFor(methodDeclaration);

			return null;
		}

		BlockStatement ExternMethodBodyFor(MethodDeclaration method)
		{
			return ExternMethodBodyBuilder.BodyFor(method, _primitiveTypeBuilder);
		}

		private static void RemoveExternModifierFrom(AttributedNode methodDeclaration)
		{
			methodDeclaration.RemoveModifier(Modifiers.Extern);
		}
	}
}
