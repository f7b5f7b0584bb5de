using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// The output language's view of CLI default values.
	/// </summary>
	public interface IDefaultValueProvider
	{
		/// <summary>
		/// The initializer a field or variable of the type needs in the output language to start at
		/// its CLI default value; null when a declaration without initializer already does.
		/// </summary>
		Expression DefaultValueFor(TypeReference type);
	}
}
