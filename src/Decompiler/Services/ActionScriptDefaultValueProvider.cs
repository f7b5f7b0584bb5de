using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// ActionScript starts int, uint and Boolean at 0 and false and objects at null, like the CLI;
	/// a Number (float, double, and long, which has no other ActionScript type) starts at NaN, and a
	/// struct or enum at null, so those need their CLI default written out (a Nullable's is null).
	/// </summary>
	public class ActionScriptDefaultValueProvider : IDefaultValueProvider
	{
		public Expression DefaultValueFor(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Single: case MetadataType.Double: case MetadataType.Int64: case MetadataType.UInt64:
					break;
				default:
					if (!type.IsValueType || type.IsPrimitive) return null;
					break;
			}
			var value = DefaultValueBuilder.DefaultValueFor(type);
			return value is NullReferenceExpression ? null : value;
		}
	}
}
