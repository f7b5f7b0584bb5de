using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// A ref or out argument travels in a holder object whose value member holds the variable's
	/// value.
	/// </summary>
	public static class ByRefMemberReferenceBuilder
	{
		public const string ValueFieldName = "value";

		public static Expression Value(Expression byRefHolder)
		{
			return byRefHolder.Member(ValueFieldName);
		}
	}
}
