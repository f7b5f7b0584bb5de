/*
 * Renames field declarations and every member or identifier reference annotated with a
 * FieldReference to "DeclaringType$field$". The declaration and all of its uses therefore get the
 * same mangled name. Fields of sealed types are skipped unless their name clashes with a builtin
 * ActionScript type name. Fields whose definition carries the not-renamed attribute are also
 * skipped.
 */
using System;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class MangleFieldNames : DepthFirstAstTransform
	{
		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			MangleFieldName(memberReferenceExpression, mangled => memberReferenceExpression.MemberName = mangled);
			return null;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			MangleFieldName(identifierExpression, mangled => identifierExpression.Identifier = mangled);
			return null;
		}

		public override object VisitVariableInitializer(VariableInitializer variableInitializer, object data)
		{
			// The declaration takes the same name as the references to it.
			base.VisitVariableInitializer(variableInitializer, data);
			// Only field variables are renamed; the annotation is read from the parent
			// FieldDeclaration, not the initializer itself.
			if (variableInitializer.Parent is FieldDeclaration)
				MangleFieldName(variableInitializer.Parent, mangled => variableInitializer.Name = mangled);
			return null;
		}

		private static void MangleFieldName(AbstractAnnotatable fieldRef, Action<string> renameTo)
		{
			var fieldDef = PotentiallyConflictingFieldFor(fieldRef);
			if (fieldDef == null)
			{
				return;
			}
			renameTo(MangledNameFor(fieldDef));
		}

		private static FieldReference PotentiallyConflictingFieldFor(AbstractAnnotatable fieldRef)
		{
			var @field = fieldRef.Annotation<FieldReference>();
			// Unannotated nodes fall out first, so Resolve is only called for real field
			// references.
			if (@field == null || IsNonConflictingFieldOfSealedType(@field) || AttributePredicates.HasNotRenamedAttribute(@field.Resolve()))
			{
				return null;
			}
			return @field;
		}

		private static bool IsNonConflictingFieldOfSealedType(FieldReference field)
		{
			// A sealed type's fields cannot be hidden by a subclass, so they keep their name
			// unless it matches a builtin type name.
			return field.DeclaringType.IsSealed() && !ConflictsWithBuiltinName(field.Name);
		}

		private static bool ConflictsWithBuiltinName(string fieldName)
		{
			return ActionScriptIdentifiers.IsBuiltinTypeName(fieldName);
		}


		private static string MangledNameFor(FieldReference field)
		{
			// For example, field "name" declared in "Player" becomes "Player$name$".
			return field.DeclaringType.Name + "$" + field.Name + "$";
		}
	}
}
