/*
 * Gives each abstract method a body that throws an Error stating abstract methods should never be
 * called. It then marks the method virtual instead of abstract, so overrides still apply.
 */
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	internal class EraseAbstractMethods : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			base.VisitMethodDeclaration(methodDeclaration, data);
			if(!methodDeclaration.IsAbstract())
				return null;
            
            methodDeclaration.Body = new BlockStatement
            {
                ActionScriptAstNodeBuilder.ThrowError("Abstract methods should never be called".ToExpression())
            };
            
			methodDeclaration.RemoveModifier(Modifiers.Abstract);
			methodDeclaration.AddModifier(Modifiers.Virtual);
			return null;
		}
	}
}
