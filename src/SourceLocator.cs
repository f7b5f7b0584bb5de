using System.IO;
using ICSharpCode.NRefactory.CSharp;

using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;

using ICSharpCode.Decompiler.ILAst;
using cil2as.Extensions;

namespace cil2as
{
    public class SourceLocator
    {
        private readonly MdbReaderProvider _symbolReaderProvider = new MdbReaderProvider();

        /// <summary>
        /// An immutable pair of source file path and the start line of a sequence point.
        /// </summary>
        public class SourceLocation
        {
            public readonly string FileName;
            public readonly int LineNumber;

            public SourceLocation(string fileName, int lineNumber)
            {
                FileName = fileName;
                LineNumber = lineNumber;
            }
        }

        public SourceLocation ClosestSourceLocationFor(AstNode node)
        {
            var method = EnclosingMethodDefinitionOf(node);
            if (method == null || !ExistSymbolFileFor(method.DeclaringType.Module))
                return null;
            var methodSymbols = MethodSymbolsFor(method);

            // AncestorsAndSelf begins at the node itself, so the node's own IL ranges win over any
            // ancestor's.
            var ilRange = node.AncestorsAndSelf.Select(n => n.Annotation<System.Collections.Generic.List<ILRange>>()).FirstOrDefault(r => r != null);
            if (ilRange != null)
            {
                // Takes the first listed instruction whose offset lies in any of the annotated
                // ranges.
                var instructionSymbol = methodSymbols.Instructions.FirstOrDefault(i => ilRange.Any((range) => range.Contains(i.Offset)));
                // InstructionSymbol is a struct: where no instruction falls inside the range, the
                // default one has no sequence point and the fallback below is used.
                if (instructionSymbol.SequencePoint != null)
                    return SourceLocationFor(instructionSymbol.SequencePoint);
            }
            // Falls back to the method's first sequence point, or to none where no instruction
            // has one.
            var sp = methodSymbols.Instructions.FirstOrDefault(i => i.SequencePoint != null).SequencePoint;
            return sp != null ? SourceLocationFor(sp) : null;
        }

        static SourceLocation SourceLocationFor(SequencePoint sequencePoint)
        {
            return new SourceLocation(sequencePoint.Document.Url, sequencePoint.StartLine);
        }

        MethodSymbols MethodSymbolsFor(MethodDefinition method)
        {
            // A reader is opened for each call and disposed after reading, so no symbol file stays
            // open between lookups.
            using (var reader = MdbReaderFor(method.DeclaringType.Module))
            {
                var symbols = new MethodSymbols(method.MetadataToken);
                // The method's local variables are added before Read, so the reader can attach
                // their symbol data.
                foreach (var variable in method.Body.Variables)
                {
                    symbols.Variables.Add(variable);
                }
                reader.Read(symbols);
                return symbols;
            }
        }

        static bool ExistSymbolFileFor(ModuleDefinition module)
        {
            // The symbol file is looked for beside the module as its path plus .mdb. For example,
            // Game.dll needs Game.dll.mdb.
            return File.Exists(module.FullyQualifiedName + ".mdb");
        }

        static MethodDefinition EnclosingMethodDefinitionOf(AstNode node)
        {
            // A method is checked before a constructor, and a node outside both yields null.
            var method = node.EnclosingOrDefault<MethodDeclaration>();
            if (method != null)
                return method.Definition();

            var constructor = node.EnclosingOrDefault<ConstructorDeclaration>();
            if (constructor != null)
                return constructor.Annotation<MethodDefinition>();

            return null;
        }

        MdbReader MdbReaderFor(ModuleDefinition module)
        {
            return (MdbReader) _symbolReaderProvider.GetSymbolReader(module, module.FullyQualifiedName);
        }
    }
}
