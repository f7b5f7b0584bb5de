using cil2as.Configuration;
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler
{
	internal class JavaScriptTransformationPipelineProvider : ActionScriptTransformationPipelineProvider
	{
		public JavaScriptTransformationPipelineProvider(ServiceProvider serviceProvider) : base(serviceProvider)
		{
		}
	}
}
