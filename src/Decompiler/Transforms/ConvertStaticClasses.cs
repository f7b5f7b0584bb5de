using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no static classes: a static class becomes a final class (C# static
	/// classes are sealed) whose members, static already, stay static.
	/// </summary>
	public class ConvertStaticClasses : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			if (typeDeclaration.IsStatic())
			{
				typeDeclaration.RemoveModifier(Modifiers.Static | Modifiers.Abstract);
				typeDeclaration.AddModifier(Modifiers.Sealed);
			}
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}
	}
}
