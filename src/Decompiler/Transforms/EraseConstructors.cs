using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript allows one constructor per class, so each class keeps only the implicit one,
	/// without arguments, and every C# instance constructor becomes an initialising method that
	/// returns this, annotated with the constructor as its OriginalMethod (MangleMethodNames names
	/// it Type_Constructor_...). new T(args) becomes new T().Constructor(args); this(args) and
	/// base(args) become this.Constructor(args) and super.Constructor(args) at the start of the
	/// body, and a constructor chaining to neither calls the base class's parameterless one. The
	/// parameterless constructor that the decompiler leaves out is added back, so that every
	/// new T() finds its method. Built-in ActionScript types (Object, String) keep their
	/// constructors; static constructors are left to PreserveStaticConstructorSemantics.
	/// </summary>
	public class EraseConstructors : DepthFirstAstTransform
	{
		private const string InitializerName = "Constructor";

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var definition = typeDeclaration.Definition();
			if (definition != null && typeDeclaration.ClassType == ClassType.Class)
			{
				var declared = typeDeclaration.Members.OfType<ConstructorDeclaration>().Select(c => c.Annotation<MethodDefinition>()).ToList();
				foreach (var constructor in definition.Methods.Where(m => m.IsConstructor && !m.IsStatic && !m.HasParameters && !declared.Contains(m)))
				{
					typeDeclaration.Members.Add(new ConstructorDeclaration {Name = typeDeclaration.Name, Modifiers = Modifiers.Public, Body = new BlockStatement()}.WithAnnotation(constructor));
				}
			}
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructor, object data)
		{
			base.VisitConstructorDeclaration(constructor, data);
			var definition = constructor.Annotation<MethodDefinition>();
			if (constructor.IsStatic() || definition == null) return null;

			var body = constructor.Body.Detach();
			var chained = ChainedConstructorCall(constructor.Initializer, definition);
			if (chained != null && !body.Statements.Any(IsChainedCall)) body.InsertFirst(chained);
			foreach (var exit in body.Descendants<ReturnStatement>().Where(r => r.EnclosingOrDefault<AnonymousMethodExpression>() == null).ToList())
			{
				exit.Expression = new ThisReferenceExpression();
			}
			body.Add(new ThisReferenceExpression().Return());

			var method = new MethodDeclaration
			{
				Name = InitializerName,
				Modifiers = constructor.Modifiers,
				ReturnType = new SimpleType(constructor.DeclaringType().Name).WithAnnotation(definition.DeclaringType),
				Body = body
			}.WithAnnotations(constructor);
			method.Parameters.AddRange(constructor.Parameters.ToList().DetachAll());
			if (OriginalMethod.For(method) == null) method.AddAnnotation(new OriginalMethod(definition));
			constructor.ReplaceWith(method);
			return null;
		}

		/// <summary>
		/// this(args) and base(args) as calls; without an initializer, base() unless the base class
		/// is Object or the type a struct.
		/// </summary>
		private static Expression ChainedConstructorCall(ConstructorInitializer initializer, MethodDefinition constructor)
		{
			var isThis = !initializer.IsNull && initializer.ConstructorInitializerType == ConstructorInitializerType.This;
			var baseType = constructor.DeclaringType.BaseType;
			var chained = initializer.IsNull
				? (baseType == null || constructor.DeclaringType.IsValueType ? null : baseType.Resolve().Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters))
				: Resolve(initializer.Annotation<MethodReference>());
			if (chained == null || !HasInitializingMethod(chained)) return null;
			return Call(isThis ? (Expression) new ThisReferenceExpression() : new BaseReferenceExpression(), chained, initializer.Arguments.ToList().DetachAll());
		}

		/// <summary>
		/// base(args) or this(args) that the decompiler left in the body, after the field
		/// initializers that C# runs before it.
		/// </summary>
		private static bool IsChainedCall(Statement statement)
		{
			var call = statement is ExpressionStatement ? ((ExpressionStatement) statement).Expression as InvocationExpression : null;
			var target = call == null ? null : call.Target as MemberReferenceExpression;
			return target != null && (target.Target is BaseReferenceExpression || target.Target is ThisReferenceExpression) && Resolve(call.Annotation<MethodReference>()) != null;
		}

		public override object VisitObjectCreateExpression(ObjectCreateExpression objectCreation, object data)
		{
			base.VisitObjectCreateExpression(objectCreation, data);
			var constructor = Resolve(objectCreation.Annotation<MethodReference>());
			if (constructor == null || !HasInitializingMethod(constructor)) return null;
			var arguments = objectCreation.Arguments.ToList().DetachAll().ToList();
			objectCreation.RemoveAnnotations<MethodReference>();
			objectCreation.ReplaceWith(creation => Call((Expression) creation, constructor, arguments).WithOptionalAnnotation(creation.Annotation<ICSharpCode.Decompiler.Ast.TypeInformation>()));
			return null;
		}

		private static MethodDefinition Resolve(MethodReference method)
		{
			var definition = method == null ? null : method.Resolve();
			return definition != null && definition.IsConstructor && !definition.IsStatic ? definition : null;
		}

		private static bool HasInitializingMethod(MethodDefinition constructor)
		{
			var type = constructor.DeclaringType;
			return ApplyTypeMappings.BuiltinActionScriptTypeNameFor(type.FullName) == null && !type.IsDelegate();
		}

		private static Expression Call(Expression target, MethodDefinition constructor, System.Collections.Generic.IEnumerable<Expression> arguments)
		{
			var method = target.Member(InitializerName).WithAnnotation(new OriginalMethod(constructor));
			return method.Invoke(arguments).WithAnnotation(constructor);
		}
	}
}
