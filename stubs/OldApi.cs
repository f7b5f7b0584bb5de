// Stand-in for the old decompiler API that cil2as was written against: the types and members that
// the converter calls, and nothing more.
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace ICSharpCode.Decompiler.Ast.Transforms
{
    public interface IAstTransform
    {
        void Run(AstNode compilationUnit);
    }
}

namespace ICSharpCode.Decompiler.Ast
{
    /// <summary>Annotation: the type the decompiler inferred for an expression.</summary>
    public class TypeInformation
    {
        public readonly TypeReference InferredType;

        public TypeInformation(TypeReference inferredType)
        {
            InferredType = inferredType;
        }
    }
}

namespace ICSharpCode.Decompiler.ILAst
{
    /// <summary>A range of IL offsets; <see cref="To"/> is inclusive.</summary>
    public class ILRange
    {
        public int From;
        public int To;
    }

    /// <summary>Annotation on locals and parameters.</summary>
    public class ILVariable
    {
        public string Name;
        public TypeReference Type;
        public ParameterDefinition OriginalParameter;
        public bool IsParameter { get { return OriginalParameter != null; } }
    }
}
