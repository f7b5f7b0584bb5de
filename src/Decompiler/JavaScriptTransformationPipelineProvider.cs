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

		public override IAstTransform[] ActivateTransformationPipeline()
		{
			return new IAstTransform[]
				   {
					   Activate<EraseCompoundAssignmentOperators>(),
					   Activate<AnnotatePrimitiveTypes>(),
					   Activate<AnnotateGenericParameterReferences>(),
					   Activate<RecoverSwitchDefaultCase>(),
					   Activate<EraseLambdaExpressions>(),
					   Activate<TypeAnonymousMethods>(),
					   Activate<ReplaceOperatorsByMethods>(),
					   Activate<ReplaceStringIndexer>(),
					   Activate<IntroduceMissingInterfaceImplementations>(),
					   Activate<ConvertPropertyAccessors>(),
					   Activate<EraseEvents>(),
					   Activate<UniquifyLocalVariables>(),
					   Activate<RenameReservedNames>(),
					   Activate<RawActionScriptRewriter>(),
					   Activate<AnnotateOriginalMethodReferences>(),
					   Activate<AnnotatePropertyDispatcherWithMethodSemantic>(),
					   Activate<PreserveByRefSemantics>(),
					   Activate<EraseNullableTypes>(),
					   Activate<EraseGenerics>(),
					   Activate<ImplementExternMethods>(),
					   Activate<IntroduceUninitializedObjectSupport>(),
					   Activate<EraseEnums>(),
					   Activate<ApplyMemberMappings>(),
					   Activate<PreserveValueTypeSemantics>(),
					   Activate<ConvertStructs>(),
					   Activate<ImplementDeserializationSupport>(),
					   Activate<ImplementSequentialLayoutMarshalling>(),
					   Activate<IntroduceCollectionAdapters>(),
					   Activate<EraseArrays>(),
					   Activate<EraseDelegates>(),
					   Activate<EraseConstructors>(),
					   Activate<EraseNestedTypes>(),
					   Activate<ConvertStaticClasses>(),
					   Activate<IntroduceCLIObjectBaseType>(),
					   Activate<EraseGotos>(),
					   Activate<EraseNullCoalescingOperators>(),
					   Activate<EraseTypeOfExpressions>(),
					   Activate<PushNegation>(),
					   Activate<EraseTypeAttributeSupport>(),
					   Activate<EraseASOperatorsCalls>(),
					   Activate<EraseAbstractMethods>(),
					   Activate<PreserveStaticConstructorSemantics>(),
					   Activate<EraseCheckedExpressions>(),
					   Activate<MangleFieldNames>(),
					   Activate<MangleMethodNames>(),
					   Activate<FixIdentifiers>(),
					   Activate<IntroduceReflectionType>(),
					   Activate<EnsureStackTracesForThrownExceptions>(),
					   Activate<DeferStaticFieldInitializers>()
				   };
		}
	}
}
