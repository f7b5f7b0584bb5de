using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// TODO
	/// </summary>
	public class AnnotateGenericParameterReferences : DepthFirstAstTransform
	{
	}
}
