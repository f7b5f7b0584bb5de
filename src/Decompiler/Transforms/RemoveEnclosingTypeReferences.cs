using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Inside a class, a static member of that class is reached without naming the class: "T.m"
	/// becomes "m". ActionScript binds the class's name only once its static initialisation is
	/// over, so code that runs during it (static field initialisers, the "$Type" getter first
	/// called from there) cannot go through the name. A reference stays qualified where a local
	/// or parameter of the function has the same name.
	/// </summary>
	public class RemoveEnclosingTypeReferences : DepthFirstAstTransform
	{
		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			var target = memberReferenceExpression.Target as TypeReferenceExpression;
			if (target == null || memberReferenceExpression.Parent == null || !IsEnclosingType(target.Type)) return null;

			var name = memberReferenceExpression.MemberName;
			var entity = memberReferenceExpression.EnclosingOrDefault<EntityDeclaration>();
			if (entity != null && (entity.Descendants.OfType<VariableInitializer>().Any(v => v.Name == name)
				|| entity.Descendants.OfType<ParameterDeclaration>().Any(p => p.Name == name))) return null;

			var identifier = new IdentifierExpression(name);
			identifier.TypeArguments.AddRange(memberReferenceExpression.TypeArguments.DetachAll().ToList());
			memberReferenceExpression.ReplaceWith(identifier.WithAnnotations(memberReferenceExpression));
			return null;
		}

		private static bool IsEnclosingType(AstType type)
		{
			var declaration = type.EnclosingOrDefault<TypeDeclaration>();
			if (declaration == null) return false;
			var reference = type.OptionalTypeReference();
			var definition = declaration.Definition();
			if (reference != null && definition != null) return (reference is MappedTypeReference ? reference.Resolve() : reference.GetElementType())?.FullName == definition.FullName;
			var simpleType = type as SimpleType;
			return simpleType != null && simpleType.Identifier == declaration.Name && simpleType.TypeArguments.Count == 0;
		}
	}
}
