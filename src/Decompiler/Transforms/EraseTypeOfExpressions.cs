using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// "typeof(T)" becomes "T.$Type", the static getter of the runtime type object that
	/// IntroduceReflectionType gives every class. A primitive keyword (typeof(int)) names its CLI
	/// class instead (Int32), since the ActionScript built-in types have no such getter, qualified
	/// where the class has the name of a built-in one (System.String), and an array type names
	/// the runtime array class that EraseArrays gives it; ApplyTypeMappings leaves the target of
	/// "$Type" alone.
	/// </summary>
	public class EraseTypeOfExpressions : DepthFirstAstTransform
	{
		private const string TypeGetter = "$Type";

		public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			var type = typeOfExpression.Type.Detach();
			var typeReference = type.OptionalTypeReference();
			if (type is PrimitiveType && typeReference != null) type = ClassFor(type);
			var array = typeReference as ArrayType;
			if (array != null) type = array.IsByteArray() ? ActionScriptAstNodeBuilder.CLIByteArray() : ActionScriptAstNodeBuilder.CLIObjectArray();
			typeOfExpression.ReplaceWith(new TypeReferenceExpression(type).Member(TypeGetter).WithAnnotations(typeOfExpression));
			return null;
		}

		/// <summary>
		/// The CLI class that a primitive keyword with a TypeReference names.
		/// </summary>
		internal static AstType ClassFor(AstType keyword)
		{
			var typeReference = keyword.OptionalTypeReference();
			return (ActionScriptIdentifiers.IsBuiltinTypeName(typeReference.Name)
				? new MemberType(new SimpleType(typeReference.Namespace), typeReference.Name)
				: (AstType) new SimpleType(typeReference.Name)).WithAnnotations(keyword);
		}
	}
}
