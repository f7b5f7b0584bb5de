using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public static class ArrayCoercionBuilder
	{
		/// <summary>
		/// Vector.&lt;elementType&gt;(array): ActionScript's Vector function turns an array literal into a
		/// typed vector.
		/// </summary>
		public static Expression CoerceToArrayOf(AstType elementType, Expression array)
		{
			return new IdentifierExpression("Vector") {TypeArguments = {elementType}}.Invoke(array);
		}
	}
}
