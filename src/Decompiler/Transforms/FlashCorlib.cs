using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class FlashCorlib
	{
		/// <summary>
		/// A method of the Flash corlib's ASOperators class, whose methods stand for the
		/// ActionScript operators of the same name (in, delete).
		/// </summary>
		public static bool IsASOperatorsMethod(MethodReference method)
		{
			return method.DeclaringType.Name == "ASOperators";
		}
	}
}
