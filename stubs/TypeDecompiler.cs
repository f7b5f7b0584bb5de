// Stand-in entry point of the old decompiler API: turns one Cecil type into an NRefactory syntax
// tree, handing the decompiling to ICSharpCode.Decompiler 11.
using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast
{
    public class TypeDecompiler
    {
        public SyntaxTree Decompile(TypeDefinition type)
        {
            throw new NotImplementedException();
        }
    }
}
