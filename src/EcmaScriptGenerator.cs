/*
 * Turns one type definition into output files. The AST builder produces a compilation unit, and a
 * depth-first visitor gathers every type declaration in it, nested ones included. The injected
 * declaration writer renders each declaration, which is then written to its own file. The path
 * comes from the declaration's namespace and name plus the writer's extension, so this one
 * generator serves both the ActionScript and the JavaScript writer.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using cil2as.Configuration;
using Mono.Cecil;

using ICSharpCode.NRefactory.CSharp;
using cil2as.Decompiler;
using cil2as.Extensions;

namespace cil2as
{
    internal class EcmaScriptGenerator
    {
        private readonly ITypeDeclarationWriter _declarationWriter;
        private readonly OutputDir _outputDir;

        private readonly EcmaScriptAstBuilder _astBuilder;

        public EcmaScriptGenerator(ITypeDeclarationWriter declarationWriter, EcmaScriptAstBuilder ecmaScriptAstBuilder, OutputDir outputDir)
        {
            _declarationWriter = declarationWriter;
            _outputDir = outputDir;
            _astBuilder = ecmaScriptAstBuilder;
        }

        public void GenerateActionScriptCodeFor(TypeDefinition type)
        {
            foreach (var declaration in Decompile(type))
            {
                WriteActionScriptCodeFor(declaration);
            }
        }

        IEnumerable<TypeDeclaration> Decompile(TypeDefinition type)
        {
            var collector = new TypeDeclarationCollector();
            AstFor(type).AcceptVisitor(collector);
            return collector.TypeDeclarations;
        }

        CompilationUnit AstFor(TypeDefinition type)
        {
            return _astBuilder.AstFor(type);
        }

        private class TypeDeclarationCollector : DepthFirstAstVisitor<object, object>
        {
            public readonly List<TypeDeclaration> TypeDeclarations = new List<TypeDeclaration>();

            /// <summary>
            /// The base call walks the children first, so a nested type is added before the type
            /// that contains it.
            /// </summary>
            public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
            {
                base.VisitTypeDeclaration(typeDeclaration, data);
                TypeDeclarations.Add(typeDeclaration);
                return null;
            }
        }

        void WriteActionScriptCodeFor(TypeDeclaration typeDeclaration)
        {
            FileWriter.WriteFile(OutputFileFor(typeDeclaration), ToActionScriptCode(typeDeclaration));
        }

        /// <summary>
        /// Example: type Bar in namespace Foo.Baz with extension .js maps to Foo/Baz/Bar.js under
        /// the output directory. With no namespace, the file is Bar.js directly under it.
        /// </summary>
        string OutputFileFor(TypeDeclaration type)
        {
            var fileName = type.Name + _declarationWriter.FileExtension;
            var ns = type.NamespaceDeclaration();
            if (string.IsNullOrEmpty(ns.Name))
                return _outputDir.Combine(fileName);
            var relativeOutputPath = ns.Name.Replace('.', Path.AltDirectorySeparatorChar);
            return _outputDir.Combine(relativeOutputPath + Path.AltDirectorySeparatorChar + fileName);
        }

        /// <summary>
        /// The indented writer writes through to the StringWriter, whose text is returned once the
        /// declaration writer finishes.
        /// </summary>
        string ToActionScriptCode(TypeDeclaration type)
        {
            var writer = new StringWriter();
            var indentedWriter = new IndentedTextWriter(writer, "\t");
            _declarationWriter.WriteTo(indentedWriter, type);
            return writer.ToString();
        }
    }
}
