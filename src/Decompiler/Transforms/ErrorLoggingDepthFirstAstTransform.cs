namespace cil2as.Decompiler.Transforms
{
	public class ErrorLoggingDepthFirstAstTransform : DepthFirstAstTransform
	{
	}
}
