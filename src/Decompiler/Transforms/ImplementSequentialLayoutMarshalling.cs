/*
 * Makes each type declaration that MarshallingSupport accepts implement
 * UnityEngine.Marshalling.IMarshallable, and appends three generated members to it: marshal-to,
 * unmarshal-from and size-of. The base visit runs first, so nested types are handled before the
 * check on their container. One MarshallingMethodBuilder produces all three members from the
 * type's mutable instance fields.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Transforms.Marshalling;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class ImplementSequentialLayoutMarshalling : DepthFirstAstTransform
	{
		private readonly Services.PrimitiveTypeBuilder _primitiveTypeBuilder;

		public ImplementSequentialLayoutMarshalling(Services.PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);

			if (!IsMarshallingSupportedFor(typeDeclaration)) return null;

			typeDeclaration.BaseTypes.Add(IMarshallable());

			// Sharing one builder keeps the three members working on the same field sequence, so
			// marshalling, unmarshalling and size agree.
			var methodBuilder = new MarshallingMethodBuilder(MarshallableFieldsOf(typeDeclaration), _primitiveTypeBuilder);
			typeDeclaration.Members.Add(methodBuilder.BuildMarshalTo());
			typeDeclaration.Members.Add(methodBuilder.BuildUnmarshalFrom());
			typeDeclaration.Members.Add(methodBuilder.SizeOf());

			return null;
		}

		static bool IsMarshallingSupportedFor(TypeDeclaration typeDeclaration)
		{
			return MarshallingSupport.IsSupported(typeDeclaration.Definition());
		}

		static AstType IMarshallable()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("UnityEngine.Marshalling", "IMarshallable", true);
		}

		static IEnumerable<FieldDeclaration> MarshallableFieldsOf(TypeDeclaration typeDeclaration)
		{
			var marshallableFields = typeDeclaration.MutableInstanceFields();

			// A type annotated with the only-marshal-first-field attribute exposes just its first
			// mutable instance field; with no such fields, Take(1) yields an empty sequence.
			if (ShouldOnlyMarshallFirstFieldOf(typeDeclaration)) return marshallableFields.Take(1);
			return marshallableFields;
		}

		static bool ShouldOnlyMarshallFirstFieldOf(TypeDeclaration typeDeclaration)
		{
			return MarshallingSupport.IsAnnotatedWithOnlyMarshallFirstFieldAttribute(typeDeclaration.Definition());
		}
	}
}
