using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Turns struct declarations into final classes extending System.ValueType. Each field without
	/// an initialiser gets the one the output language's IDefaultValueProvider gives
	/// (T.$DefaultValue() for a struct or enum, 0 for an ActionScript Number, none for what
	/// ActionScript already starts at its default; every default in JavaScript, where a field
	/// starts undefined), so
	/// that a new instance equals C#'s zeroed one; a copy method returns a new instance with the
	/// instance fields copied, struct fields copied in turn (PreserveValueTypeSemantics calls it through Copy); and
	/// default(S), the decompiler's form of new S(), becomes S's default value, as does any other
	/// default(T).
	/// </summary>
	public class ConvertStructs : DepthFirstAstTransform
	{
		public const string CopyMethodName = "$Copy";

		private readonly IDefaultValueProvider _defaultValueProvider;

		public ConvertStructs(IDefaultValueProvider defaultValueProvider)
		{
			_defaultValueProvider = defaultValueProvider;
		}

		/// <summary>
		/// value.$Copy(), typed as the struct.
		/// </summary>
		public static Expression Copy(Expression value, TypeReference structType)
		{
			return value.Invoke(CopyMethodName).WithTypeInformation(structType);
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			var isStruct = typeDeclaration.ClassType == ClassType.Struct;
			foreach (var field in typeDeclaration.Fields().Where(f => !f.IsConst()))
			{
				foreach (var variable in field.Variables.Where(v => v.Initializer.IsNull))
				{
					variable.Initializer = _defaultValueProvider.DefaultValueFor(TypeOf(field));
				}
			}
			if (!isStruct) return null;
			typeDeclaration.ClassType = ClassType.Class;
			typeDeclaration.AddModifier(Modifiers.Sealed);
			typeDeclaration.BaseTypes.InsertBefore(typeDeclaration.BaseTypes.FirstOrDefault(), ActionScriptAstNodeBuilder.AstTypeFor(typeDeclaration.Definition().BaseType));
			typeDeclaration.Members.Add(CopyMethodFor(typeDeclaration));
			return null;
		}

		/// <summary>
		/// default(S), the decompiler's form of new S() for a struct, and any other default(T);
		/// "this = default(S)", a struct constructor's this(), goes, as the new instance is default.
		/// </summary>
		public override object VisitDefaultValueExpression(DefaultValueExpression defaultValue, object data)
		{
			var assignment = defaultValue.Parent as AssignmentExpression;
			if (assignment != null && assignment.Left is ThisReferenceExpression && assignment.Parent is ExpressionStatement && assignment.EnclosingOrDefault<ConstructorDeclaration>() != null)
			{
				assignment.Parent.Remove();
				return null;
			}
			var type = defaultValue.Type.OptionalTypeReference();
			if (type != null) defaultValue.ReplaceWith(DefaultValueBuilder.DefaultValueFor(type));
			return null;
		}

		private static MethodDeclaration CopyMethodFor(TypeDeclaration typeDeclaration)
		{
			const string copy = "copy";
			var body = new BlockStatement
			{
				new VariableDeclarationStatement(typeDeclaration.Reference(), copy, new ObjectCreateExpression(typeDeclaration.Reference()))
			};
			foreach (var field in typeDeclaration.Fields().Where(f => !f.IsStatic() && !f.IsConst()))
			{
				var type = TypeOf(field);
				Expression value = new ThisReferenceExpression().Member(field.FieldName()).WithOptionalAnnotation(field.Definition());
				if (type.IsStruct()) value = Copy(value, type);
				body.Add(copy.ToIdentifier().Member(field.FieldName()).WithOptionalAnnotation(field.Definition()).Assign(value));
			}
			body.Add(copy.ToIdentifier().Return());
			return new MethodDeclaration
			{
				Name = CopyMethodName,
				Modifiers = Modifiers.Public,
				ReturnType = typeDeclaration.Reference(),
				Body = body
			};
		}

		private static TypeReference TypeOf(FieldDeclaration field)
		{
			var definition = field.Definition();
			return definition != null ? definition.FieldType : field.ReturnType.MandatoryTypeReference();
		}
	}
}
