using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// A JavaScript variable starts undefined, so every type needs its CLI default written out.
	/// </summary>
	public class JavaScriptDefaultValueProvider : IDefaultValueProvider
	{
		public Expression DefaultValueFor(TypeReference type)
		{
			return DefaultValueBuilder.DefaultValueFor(type);
		}
	}
}
