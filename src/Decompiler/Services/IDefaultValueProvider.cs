namespace cil2as.Decompiler.Services
{
	public interface IDefaultValueProvider
	{
	}
}
