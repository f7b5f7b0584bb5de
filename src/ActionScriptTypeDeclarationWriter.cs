/*
 * Renders a type declaration as ActionScript for .as files by running an ActionScriptOutputVisitor
 * over the node that encloses the declaration.
 */
using System.CodeDom.Compiler;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as
{
    internal class ActionScriptTypeDeclarationWriter : ITypeDeclarationWriter
    {
        public string FileExtension
        {
            get { return ".as"; }
        }

        public void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration)
        {
            declaration.Parent.AcceptVisitor(new ActionScriptOutputVisitor(writer));
        }
    }
}
