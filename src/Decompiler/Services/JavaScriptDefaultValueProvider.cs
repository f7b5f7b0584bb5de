namespace cil2as.Decompiler.Services
{
	public class JavaScriptDefaultValueProvider : IDefaultValueProvider
	{
	}
}
