using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Keeps the value semantics of structs, which ConvertStructs (run after this, as it needs the
	/// original struct types) turns into classes: a struct read from a variable, parameter, field,
	/// array element or this, or cast out of an object or of a value declared as a type parameter
	/// (EraseGenerics' casts), is copied through ConvertStructs.Copy wherever C# copies it, that is
	/// when it is assigned, initialises a variable, is passed as an argument, is returned or fills
	/// an array. Values just made (calls, new) are not copied.
	/// </summary>
	public class PreserveValueTypeSemantics : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public PreserveValueTypeSemantics(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			base.VisitIdentifierExpression(identifierExpression, data);
			return CopyIfCopied(identifierExpression);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			return CopyIfCopied(memberReferenceExpression);
		}

		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);
			return CopyIfCopied(indexerExpression);
		}

		public override object VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			return CopyIfCopied(thisReferenceExpression);
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);
			return CopyIfCopied(castExpression);
		}

		private object CopyIfCopied(Expression value)
		{
			if (!IsCopiedByCSharp(value)) return null;
			var type = _typeInference.TypeOf(value);
			if (type == null || !type.IsStruct()) return null;
			value.ReplaceWith(storage => ConvertStructs.Copy((Expression) storage, type));
			return null;
		}

		private static bool IsCopiedByCSharp(Expression value)
		{
			var parent = value.Parent;
			if (value.Role == Roles.Argument) return parent is InvocationExpression || parent is ObjectCreateExpression;
			return value.Role == AssignmentExpression.RightRole
			       || parent is VariableInitializer
			       || parent is ReturnStatement
			       || parent is ArrayInitializerExpression;
		}
	}
}
