using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript cannot carry CLI attributes as written (its metadata tags mean something else),
	/// and the transforms that act on attributes read them from the Cecil definitions, so every
	/// attribute section goes: on types, members, accessors, parameters and return values.
	/// </summary>
	public class EraseTypeAttributeSupport : DepthFirstAstTransform
	{
		public override object VisitAttributeSection(AttributeSection attributeSection, object data)
		{
			attributeSection.Remove();
			return null;
		}
	}
}
