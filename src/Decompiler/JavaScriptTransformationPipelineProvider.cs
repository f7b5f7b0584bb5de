using System;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler
{
	/// <summary>
	/// The ActionScript pipeline, in the same order, without the transforms that serve only
	/// ActionScript's type system or syntax:
	/// FixOverrideModifiers (ActionScript's "override" rules; the JavaScript writer prints no
	/// modifiers), ApplyTypeMappings (ActionScript's builtin type names), PreserveIntegerMathSemantics,
	/// OptimizeCasts and PreserveBitwiseOperatorSemantics (they call ActionScript's int() and uint()
	/// conversion functions, which JavaScript lacks), EraseDuplicatedVariables (JavaScript allows a
	/// var to be declared twice), RemoveEnclosingTypeReferences (a JavaScript function sees no
	/// static member of its type unqualified) and OrganizeImports (JavaScript has no imports).
	/// </summary>
	internal class JavaScriptTransformationPipelineProvider : ActionScriptTransformationPipelineProvider
	{
		public JavaScriptTransformationPipelineProvider(ServiceProvider serviceProvider) : base(serviceProvider)
		{
		}

		static readonly Type[] ActionScriptOnly =
		{
			typeof(FixOverrideModifiers), typeof(ApplyTypeMappings), typeof(PreserveIntegerMathSemantics), typeof(OptimizeCasts),
			typeof(PreserveBitwiseOperatorSemantics), typeof(EraseDuplicatedVariables), typeof(RemoveEnclosingTypeReferences), typeof(OrganizeImports)
		};

		public override IAstTransform[] ActivateTransformationPipeline()
		{
			return base.ActivateTransformationPipeline().Where(transform => !ActionScriptOnly.Contains(transform.GetType())).ToArray();
		}
	}
}
