/*
 * Renders a type declaration as JavaScript for .js files by running a JavaScriptOutputVisitor over
 * the node that encloses the declaration.
 */
using System.CodeDom.Compiler;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as
{
    internal class JavaScriptTypeDeclarationWriter : ITypeDeclarationWriter
    {
        public string FileExtension
        {
            get { return ".js"; }
        }

        public void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration)
        {
            declaration.Parent.AcceptVisitor(new JavaScriptOutputVisitor(writer));
        }
    }
}
