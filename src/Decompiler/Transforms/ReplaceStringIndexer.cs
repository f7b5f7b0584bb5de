using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Reading a character of a string, `s[i]`, becomes `s.charCodeAt(i)`: a C# char is a number,
	/// and charCodeAt is the ActionScript String method that reads one character code. The call
	/// keeps the indexer's type information. Where C# turns a char into text (an operand of a string
	/// concatenation, `c.ToString()`), the code becomes `String.fromCharCode(c)`.
	/// </summary>
	public class ReplaceStringIndexer : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public ReplaceStringIndexer(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);
			var targetType = _typeInference.TypeOf(indexerExpression.Target);
			if (targetType == null || targetType.FullName != "System.String" || indexerExpression.Arguments.Count != 1)
				return null;

			var call = indexerExpression.Target.Detach().Invoke("charCodeAt", indexerExpression.Arguments.Single().Detach());
			var type = _typeInference.TypeOf(indexerExpression);
			indexerExpression.ReplaceWith(type != null ? call.WithTypeInformation(type) : call);
			return null;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binary, object data)
		{
			base.VisitBinaryOperatorExpression(binary, data);
			var type = _typeInference.TypeOf(binary);
			if (binary.Operator == BinaryOperatorType.Add && type != null && type.MetadataType == MetadataType.String)
				foreach (var operand in new[] {binary.Left, binary.Right}.Where(IsChar))
					operand.ReplaceWith(code => FromCharCode(code, type));
			return null;
		}

		public override object VisitInvocationExpression(InvocationExpression invocation, object data)
		{
			base.VisitInvocationExpression(invocation, data);
			var method = invocation.Annotation<MethodReference>();
			var target = invocation.Target as MemberReferenceExpression;
			if (method != null && method.Name == "ToString" && method.DeclaringType.MetadataType == MetadataType.Char && !method.HasParameters && target != null)
				invocation.ReplaceWith(FromCharCode(target.Target.Detach(), method.ReturnType));
			return null;
		}

		bool IsChar(Expression expression)
		{
			var type = _typeInference.TypeOf(expression);
			return type != null && type.MetadataType == MetadataType.Char;
		}

		static Expression FromCharCode(Expression code, TypeReference stringType)
		{
			return new TypeReferenceExpression(new PrimitiveType("String")).Invoke("fromCharCode", code).WithTypeInformation(stringType);
		}
	}
}
