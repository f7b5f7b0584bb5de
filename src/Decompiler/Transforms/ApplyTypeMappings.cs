using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// TODO
	/// </summary>
	public class ApplyTypeMappings : DepthFirstAstTransform
	{
		public static string BuiltinActionScriptTypeNameFor(string fullName)
		{
			throw new System.NotImplementedException();
		}
	}
}
