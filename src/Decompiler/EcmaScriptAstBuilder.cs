using System;
using System.Linq;
using cil2as.Configuration;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler
{
	/// <summary>
	/// Decompiles a type and runs the transformation pipeline over it, leaving out the transforms
	/// named in <see cref="DisabledTransforms"/>; every type declaration of the result sits
	/// directly in a namespace declaration.
	/// </summary>
	public class EcmaScriptAstBuilder
	{
		private readonly ITransformationPipelineProvider _pipelineProvider;
		private readonly DisabledTransforms _disabledTransforms;
		private readonly PackageNameProvider _packageNameProvider;
		private readonly FilteredDefinitionProvider _definitionProvider;

		public EcmaScriptAstBuilder(ITransformationPipelineProvider pipelineProvider, DisabledTransforms disabledTransforms, PackageNameProvider packageNameProvider, FilteredDefinitionProvider definitionProvider)
		{
			_definitionProvider = definitionProvider;
			_pipelineProvider = pipelineProvider;
			_disabledTransforms = disabledTransforms;
			_packageNameProvider = packageNameProvider;
		}

		public SyntaxTree AstFor(TypeDefinition type)
		{
			var syntaxTree = TypeDecompiler.Decompile(type);
			_definitionProvider.RemoveRefusedMembersFrom(syntaxTree);
			// A type of the global namespace gets the package its provider names, which may be empty.
			foreach (var declaration in syntaxTree.Members.OfType<TypeDeclaration>().ToList())
			{
				var namespaceDeclaration = new NamespaceDeclaration();
				var package = _packageNameProvider.PackageFor(type);
				if (!string.IsNullOrEmpty(package)) namespaceDeclaration.AddChild(AstType.Create(package), NamespaceDeclaration.NamespaceNameRole);
				declaration.ReplaceWith(namespaceDeclaration);
				namespaceDeclaration.Members.Add(declaration);
			}
			var disabled = _disabledTransforms.Value ?? new string[0];
			foreach (var transform in _pipelineProvider.ActivateTransformationPipeline().Where(t => !disabled.Contains(t.GetType().Name)))
				transform.Run(syntaxTree);
			return syntaxTree;
		}
	}
}
