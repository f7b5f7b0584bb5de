namespace cil2as.Decompiler.Services
{
	public class ActionScriptDefaultValueProvider : IDefaultValueProvider
	{
	}
}
