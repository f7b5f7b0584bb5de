using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no nested types: each nested type moves out of its declaring type, under
	/// its flattened name (Outer_Inner), into a copy of the namespace declaration of its own, so
	/// that the writers, which print a declaration's parent, write it alone to its own file.
	/// References to nested types take the flattened name, with a type reference in the package
	/// of the outermost type that still resolves to the nested type.
	/// </summary>
	public class EraseNestedTypes : DepthFirstAstTransform
	{
		/// <summary>
		/// Outer$1_Inner: the declaring types' names and the type's own, generic names erased.
		/// </summary>
		public static string FlattenedNameFor(TypeReference type)
		{
			type = type.GetElementType();
			var name = NameErasure.ErasedGenericNameFor(type);
			return type.DeclaringType == null ? name : FlattenedNameFor(type.DeclaringType) + "_" + name;
		}

		private static string NamespaceOf(TypeReference type)
		{
			return type.DeclaringType == null ? type.Namespace : NamespaceOf(type.DeclaringType);
		}

		public override object VisitSyntaxTree(SyntaxTree syntaxTree, object data)
		{
			foreach (var nested in syntaxTree.Descendants<TypeDeclaration>().Where(t => t.Parent is TypeDeclaration).ToList())
			{
				MoveToNamespace(nested);
			}
			return base.VisitSyntaxTree(syntaxTree, data);
		}

		private static void MoveToNamespace(TypeDeclaration nested)
		{
			var enclosingNamespace = nested.Enclosing<NamespaceDeclaration>();
			var ownNamespace = (NamespaceDeclaration) enclosingNamespace.Clone();
			foreach (var member in ownNamespace.Members.Where(m => !(m is UsingDeclaration)).ToList())
			{
				member.Remove();
			}
			ownNamespace.Members.Add(nested.Detach());
			enclosingNamespace.Parent.InsertChildAfter(enclosingNamespace, ownNamespace, NamespaceDeclaration.MemberRole);
		}

		/// <summary>
		/// Renames nested types wherever they are: the decompiler may hand one over alone (a nested
		/// type converted without its owner, picked alone).
		/// </summary>
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var definition = typeDeclaration.Definition();
			if (definition != null && definition.DeclaringType != null) typeDeclaration.Name = FlattenedNameFor(definition);
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			return FlattenReference(simpleType) ?? base.VisitSimpleType(simpleType, data);
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			return FlattenReference(memberType) ?? base.VisitMemberType(memberType, data);
		}

		private static object FlattenReference(AstType type)
		{
			var reference = type.OptionalTypeReference();
			if (reference == null || reference.IsGenericParameter || reference.GetElementType().DeclaringType == null) return null;
			var name = FlattenedNameFor(reference);
			var flattened = new SimpleType(name).WithAnnotation(new MappedTypeReference(NamespaceOf(reference), name, reference));
			foreach (var annotation in type.Annotations.Where(a => !(a is TypeReference)))
			{
				flattened.AddAnnotation(annotation);
			}
			type.ReplaceWith(flattened);
			return flattened;
		}
	}
}
