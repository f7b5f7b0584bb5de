using System.Collections.Generic;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Replaces each CLI type that ActionScript has built in by the built-in type, e.g. System.Int32
	/// by int, System.Double by Number, System.String by String, System.Boolean by Boolean (64-bit
	/// integers become Number too). The new type keeps the annotations of the old one, so later
	/// transforms still see the CLI type. The target of a static member reference (Int32.Parse, or
	/// the "$Type" getter of EraseTypeOfExpressions) stays the CLI class, which holds that member;
	/// a keyword there names the class as in EraseTypeOfExpressions.
	/// </summary>
	public class ApplyTypeMappings : DepthFirstAstTransform
	{
		private static readonly Dictionary<string, string> BuiltinTypes = new Dictionary<string, string>
		{
			{ "System.SByte", "int" }, { "System.Int16", "int" }, { "System.Int32", "int" },
			{ "System.Byte", "uint" }, { "System.UInt16", "uint" }, { "System.UInt32", "uint" }, { "System.Char", "uint" },
			{ "System.Int64", "Number" }, { "System.UInt64", "Number" }, { "System.Single", "Number" }, { "System.Double", "Number" },
			{ "System.Decimal", "Number" }, { "System.Boolean", "Boolean" }, { "System.String", "String" },
			{ "System.Object", "Object" }, { "System.Void", "void" }
		};

		/// <summary>
		/// Null when the type has no built-in counterpart.
		/// </summary>
		public static string BuiltinActionScriptTypeNameFor(string fullName)
		{
			string name;
			return BuiltinTypes.TryGetValue(fullName, out name) ? name : null;
		}

		public override object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			var code = primitiveType.KnownTypeCode;
			Map(primitiveType, code == KnownTypeCode.None ? null : KnownTypeReference.Get(code).Namespace + "." + KnownTypeReference.Get(code).Name);
			return null;
		}

		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			Map(simpleType, null);
			return null;
		}

		public override object VisitMemberType(MemberType memberType, object data)
		{
			base.VisitMemberType(memberType, data);
			Map(memberType, null);
			return null;
		}

		/// <summary>
		/// A C# cast to string only checks the type, while ActionScript's String(x) converts (null to
		/// "null"), so the cast becomes "x as String".
		/// </summary>
		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);
			var type = castExpression.Type.OptionalTypeReference();
			if (type != null && type.FullName == "System.String")
				castExpression.ReplaceWith(new AsExpression(castExpression.Expression.Detach(), castExpression.Type.Detach()).WithAnnotations(castExpression));
			return null;
		}

		private static void Map(AstType type, string keywordFullName)
		{
			var typeReference = type.OptionalTypeReference();
			var fullName = typeReference != null ? typeReference.FullName : keywordFullName;
			var name = fullName == null ? null : BuiltinActionScriptTypeNameFor(fullName);
			if (name != null && IsStaticMemberTarget(type))
			{
				if (type is PrimitiveType && typeReference != null) type.ReplaceWith(EraseTypeOfExpressions.ClassFor(type));
				return;
			}
			if (name == null || (type is PrimitiveType && ((PrimitiveType) type).Keyword == name)) return;
			type.ReplaceWith(new PrimitiveType(name).WithAnnotations(type));
		}

		private static bool IsStaticMemberTarget(AstType type)
		{
			return type.Parent is TypeReferenceExpression && type.Parent.Parent is MemberReferenceExpression;
		}
	}
}
