using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Reading a character of a string, `s[i]`, becomes `s.charCodeAt(i)`: a C# char is a number,
	/// and charCodeAt is the ActionScript String method that reads one character code. The call
	/// keeps the indexer's type information.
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
	}
}
