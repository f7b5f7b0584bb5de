using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler
{
	public interface ITransformationPipelineProvider
	{
		/// <summary>
		/// Called again for each type converted; array order is run order.
		/// </summary>
		IAstTransform[] ActivateTransformationPipeline();
	}
}
