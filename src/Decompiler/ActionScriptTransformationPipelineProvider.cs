/*
 * Supplies the ordered list of syntax-tree transforms for ActionScript output. Each transform is
 * obtained from the shared service provider, so its constructor dependencies are filled in and the
 * instance is cached there. The array order matters: inline comments mark transforms that must
 * precede or follow others.
 */
#region

using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.Ast.Transforms;

#endregion

namespace cil2as.Decompiler
{
    internal class ActionScriptTransformationPipelineProvider : ITransformationPipelineProvider
    {
        private readonly ServiceProvider _serviceProvider;

        /// <summary>
        /// The service provider passed in is the one configured for the run, which already holds
        /// the settings and writers the transforms may ask for.
        /// </summary>
        public ActionScriptTransformationPipelineProvider(ServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// GetService returns an instance that is already registered when one matches. So
        /// activating the same transform type twice, or building the pipeline more than once,
        /// yields the same cached object, along with any state it keeps.
        /// </summary>
        protected T Activate<T>()
        {
            return _serviceProvider.GetService<T>();
        }

        /// <summary>
        /// The method is virtual and Activate is protected, so a subclass can return a different
        /// sequence while resolving each transform the same way.
        /// </summary>
        public virtual IAstTransform[] ActivateTransformationPipeline()
        {
            // Every element is resolved in array order when this method runs. If any transform's
            // dependencies cannot be constructed, the whole call fails with an
            // InvalidOperationException naming the dependency chain, and no partial pipeline is
            // returned.
            return new IAstTransform[]
                   {
                       Activate<EraseCompoundAssignmentOperators>(), // before PreserveIntegerMathSemantics since assignments use integer division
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
                       Activate<FixOverrideModifiers>(),
                       Activate<PreserveByRefSemantics>(),
                       Activate<EraseNullableTypes>(),
                       Activate<EraseGenerics>(),
                       Activate<ImplementExternMethods>(),
                       Activate<IntroduceUninitializedObjectSupport>(),
                       Activate<EraseEnums>(),
                       Activate<ApplyMemberMappings>(),
                       Activate<PreserveValueTypeSemantics>(),
                       Activate<ConvertStructs>(), // must be after PreserveValueTypeSemantics that need to know of orignal struct types
                       Activate<ImplementDeserializationSupport>(),
                       Activate<ImplementSequentialLayoutMarshalling>(),
                       Activate<IntroduceCollectionAdapters>(), // before EraseArrays, while arguments are still typed as arrays
                       Activate<EraseArrays>(),
                       Activate<EraseDelegates>(),
                       Activate<EraseConstructors>(),
                       Activate<EraseNestedTypes>(),
                       Activate<ConvertStaticClasses>(),
                       Activate<IntroduceCLIObjectBaseType>(),
                       Activate<EraseGotos>(),
                       Activate<EraseNullCoalescingOperators>(),
                       Activate<EraseTypeOfExpressions>(),
                       Activate<ApplyTypeMappings>(),
                       Activate<PushNegation>(),
                       Activate<PreserveIntegerMathSemantics>(),
                       Activate<OptimizeCasts>(),
                       Activate<EraseTypeAttributeSupport>(),
                       Activate<EraseASOperatorsCalls>(),
                       Activate<EraseAbstractMethods>(),
                       Activate<EraseDuplicatedVariables>(),
                       Activate<PreserveStaticConstructorSemantics>(),
                       Activate<EraseCheckedExpressions>(),
                       Activate<PreserveBitwiseOperatorSemantics>(),
                       Activate<MangleFieldNames>(),
                       Activate<MangleMethodNames>(),
                       Activate<FixIdentifiers>(),
                       Activate<IntroduceReflectionType>(),
                       Activate<RemoveEnclosingTypeReferences>(),
                       Activate<OrganizeImports>(),
                       Activate<EnsureStackTracesForThrownExceptions>(),
                       Activate<DeferStaticFieldInitializers>()
                   };
        }
    }
}
